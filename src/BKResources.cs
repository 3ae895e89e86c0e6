/*
 * Holds the app's shared constants as static members: update endpoints, version text, storage
 * sizes, BIOS version thresholds, ID ranges for games and cores, transport settings and
 * user-facing messages. Its few methods turn those numbers into rules. They decide which IDs are
 * games or cores, which IDs an older BIOS accepts, and how many sectors a pack may use. They also
 * map a combined list index onto the two game ID ranges. The class holds no state.
 */
using UnityEngine;
using System;

public class BKResources {

    /// <summary>
    /// Indexed by InstallFull, InstallVertical and InstallHorizontal, which are 0, 1 and 2.
    /// </summary>
    public static readonly string[] InstallFilterNames = {"Full Install", "Vertical", "Horizontal"};

    // Returns the max sectors a pack can use at a given BIOS version
    public static int PackSectorLimit(int biosVersion) {
        // Example: BIOS 13 allows 48 sectors, and BIOS 14 or later allows 64; the GamesNeedBios
        // and GamesTooLarge texts quote the same limits.
        return (biosVersion < BigPackBios) ? MaxPackSectorsOld : MaxPackSectors;
    }

    // Menu IDs: 0-223 and 256-285 games, 224-254 and 480-510 cores
    public static bool IsGameId(int id) {
        // && binds tighter than ||, so these are two separate ranges; IDs 224 to 255 and 286
        // upward are not games.
        return id >= 0 && id < GameIdxHiFirst || id >= GameIdHiFirst && id <= GameIdHiLast;
    }

    public static bool IsCoreId(int id) {
        // Example: 230 and 500 are cores; 255 is neither a core nor a game.
        return id >= GameIdxHiFirst && id <= 254 || id >= 480 && id <= 510;
    }

    // Bios 14 and later takes any id, older bios only ids up to FatRecords
    public static bool BiosTakesId(int id, int biosVersion) {
        // Example: ID 280 is refused by BIOS 13 but accepted by BIOS 14; any ID up to 255 is
        // accepted by every BIOS.
        return id <= FatRecords || biosVersion >= RomIdBios;
    }

    // Combined range. Returns -1 if not a valid index.
    public static int IndexToId(int idx) {
        // Indexes 0 to 223 map to themselves. Indexes 224 to 253 shift up by 32, so 224 becomes
        // 256 and 253 becomes 285, the last high game ID. 254 and above, and negatives, return -1.
        if (idx >= 0 && idx < GameIdxHiFirst) {
            return idx;
        } else if (idx >= GameIdxHiFirst && idx <= 253) {
            return idx - GameIdxHiFirst + GameIdHiFirst;
        }
        return -1;
    }

    // Update files; env UPDATES_HOST replaces the scheme and host
    static readonly string updatesHost = Environment.GetEnvironmentVariable("UPDATES_HOST") ?? "https://vendor.example";
    public static readonly string manifestURL = updatesHost + "/bkm/updates/K9/manifest.xml";

    public static readonly string updateURL = updatesHost + "/bkm/updates/K9/update-k9.xml";
    public static readonly string betaURL = updatesHost + "/bkm/updates/K9/update-beta.xml";
    public static readonly string configURL = updatesHost + "/bkm/updates/K9/config.bin";
    public static readonly string recoveryURL = updatesHost + "/bkm/updates/K9/COBRAZ80_MIN.bin"; // legacy BETA core
    public static readonly string binURL = updatesHost + "/bkm/updates/K9/bin/";

    public static readonly string remixURL = updatesHost + "/bkm/remix/"; // for future use

    // Version
    public const string version = "BitKit2 Manager v10f";
    public const string email = "support@vendor.example";
    public const float AppVersion = 10.0f;

    // Hard sizes
    public const int SectorSize = 512;

    /// <summary>
    /// In 512-byte sectors, ConfigSize is four, ConfigSize3 three and ConfigSize2 two.
    /// </summary>
    public const int ConfigSize = 2048;
    public const int ConfigSize3 = 1536; // legacy
    public const int ConfigSize2 = 1024;
    public const int ConfigBios3 = 12;
    public const int ConfigBios4 = 14;
    /// <summary>
    /// 11 is the smallest sector count that holds CoreSize: 10 * 512 = 5120 is 4 bytes short, while
    /// 11 * 512 = 5632 fits.
    /// </summary>
    public const int CoreSize = 5124;
    public const int CoreSectors = 11;

    public const int RecoveryId = 0xef;
    public const string RecoveryFile = "COBRAZ80_MIN.bin";
    public const int BiosSize = 11192; // legacy
    public const int SysSize = 6656; // legacy

    public const int HomebrewFirst = 0xba; // first homebrew slot id
    public const int HomebrewSlots = 8;
    public const int HomebrewSlotsBase = 4;
    public const int HomebrewSlotsBios = 14;
    public const int RomIdBios = 14;
    /// <summary>
    /// 0xff is 255 and 0x80 is 128; BiosTakesId lets every BIOS accept IDs up to FatRecords.
    /// </summary>
    public const int FatRecords = 0xff;
    public const int FatRecordsOld = 0x80;
    public const int FatBios = 11;
    /// <summary>
    /// In decimal, the high game IDs are 256 to 285 (30 slots) and the low range ends before 224
    /// (224 slots). That makes 254 games in all, which is exactly the index span 0 to 253 that
    /// IndexToId accepts.
    /// </summary>
    public const int GameIdHiFirst = 0x100;
    public const int GameIdHiLast = 0x11d;
    public const int GameIdxHiFirst = 0xe0;
    public const int BigPackBios = 14;
    /// <summary>
    /// MaxPackSectors applies from BIOS 14 through PackSectorLimit; 64 sectors of 512 bytes is 32
    /// KB, and 48 is 24 KB.
    /// </summary>
    public const int MaxPackSectors = 64;
    public const int MaxPackSectorsOld = 48;
    public const int HomebrewGrxFirst = 0x78;

    // Global defaults
    public const int INIT = -1;

    // Communication
    public const int ComMethodBluetoothLE = 0;
    /// <summary>
    /// These three values are the cases SetComMethod switches on; any other value leaves the
    /// transport unchanged.
    /// </summary>
    public const int ComMethodSerial = 1;
    public const int ComMethodWiFi = 2;

    /// <summary>
    /// In seconds; BKManager compares it with summed Time.deltaTime while connecting.
    /// </summary>
    public const float ComConnectTimeout = 10.0f;
    public const float ComAck1Timeout = 5.0f;
    public const float ComAck2Timeout = 10.0f;

    // Updates
    public const int ComUpdateTimeout = 1050;

    /// <summary>
    /// ComConnect and ComDisconnect label the connect button, and ComSearch and ComConnecting
    /// replace that label while scanning and connecting.
    /// </summary>
    public const string ComConnect = "CONNECT";
    public const string ComDisconnect = "DISCONNECT";
    public const string ComSearch = "Searching...";
    public const string ComConnecting = "Connecting...";

    /// <summary>
    /// ShowPairDialog replaces each 'N' in ComWinDiscovered with the device count.
    /// </summary>
    public const string ComWinDiscovered = "Select the BitKit2 COM port";
    public const string ComBleDiscovered = "Discovered N BITKIT(s)";

    /// <summary>
    /// Connect stores ComFailed as the default error; ComAckNak is shown instead when a connection
    /// fails while an ACK request is pending.
    /// </summary>
    public const string ComFailed = "BITKIT CONNECTION FAILED";
    public const string ComTimeout = "BITKIT CONNECTION TIMEOUT";
    public const string ComAckNak = "CONNECTION ERROR, TRY AGAIN";
    public const string ComBiosVersion = "Bios % update available";

    public const string ComLoadData = "Internet connection not found.\n\nCheck settings and restart app";
    public const string ComNetwork = "Internet connection not found.\n\nCheck settings and click OK";

    // Link local
    public const int WiFiPort = 80;
    /// <summary>
    /// For WiFi, PairDevice connects to this name directly and skips the scan.
    /// </summary>
    public const string WiFiDeviceName = "BitKit2 WiFi";
    public const string WiFiAddress = "192.168.4.1";
    // host[:port] of a board on this machine; TCPInterface prefers it when it names a loopback host
    public static readonly string BoardAddress = Environment.GetEnvironmentVariable("BOARD_ADDRESS");

    /// <summary>
    /// ShowWifiDialog joins WiFiConnect1 and WiFiConnect2 with no separator, which is why the first
    /// ends in a space.
    /// </summary>
    public const string WiFiConnect1 = "Open your WiFi settings, and switch to the BitKit2 WiFi network.\n\nLook for the Wifi name ";
    public const string WiFiConnect2 = "that matches\nyour BitKit2 serial (e.g. BK-1200)\n\nClick OK when ready to Connect\n";
    public const string WiFiNoInternet1 = "Internet access is not available while\nconnected to BitKit2 WiFi.\n\n";
    public const string WiFiNoInternet2 = "Click Disconnect button on\nthe Menu screen, and try again.";
    public const string WiFiUpload1 = "Open your WiFi settings, and switch\nback to Internet WiFi.\n\n";
    public const string WiFiUpload2 = "Click OK when ready\n";

    public const string UpdatesButtonUpdate = "UPDATE";
    public const string UpdatesButtonReinstall = "RE-INSTALL";
    public const string UpdatesFirmUpdate = "New firmware update (%) is available.";
    public const string UpdatesFirmReinstall = "Firmware is up to date.";
    public const string UpdatesBiosUpdate = "New Bios update (%) is available.";
    public const string UpdatesBiosReinstall = "Bios is up to date.";
    public const string UpdatesFirmUpdated = "Firmware update installed.";
    public const string UpdatesBiosUpdated = "Bios update installed. Please\nexit and restart app.\n";
    public const string UpdatesDownloadTitle = "Downloading update files";
    public const string UpdatesDownloading = "Please wait...";
    public const string UpdatesUploadTitle = "Installing update (keep app open)";
    public const string UpdatesBiosUpload = "Uploading bios...";
    public const string UpdatesAppVersion = "App version (%) is available\nfrom vendor.example/downloads\n\nFirmware update and High Score uploading disabled.\n";
    public const string UpdatesAppExpired = "Please update BitKit2 app to enable firmware update.\n";
    public const string UpdatesBiosExpired = "Please update Bios to enable firmware update.\n";
    public const string UpdatesRecoveryMissing = "Recovery core could not be downloaded.\n\nConnect to the Internet and\nrestart app, then try again.\n";
    public const string UpdatesSendError = "Error uploading data.\n\nReboot BitKit2 and restart app,\nthen try the update again.\n";

    // Classic screen values
    public const int InstallFull = 0;
    /// <summary>
    /// Same order as InstallFilterNames.
    /// </summary>
    public const int InstallVertical = 1;
    public const int InstallHorizontal = 2;

    public const string GamesInitMsg = "Preparing game database...";
    public const string GamesSyncMsg = "Syncing games (keep app open)";
    public const string GamesPrepareMsg = "Preparing games...";
    public const string GamesRemoveMsg = "Removing games...";
    public const string GamesCheckMsg = "Checking free space...";
    public const string GamesDownloadMsg = "Downloading files...";
    public const string GamesDuplicateMsg = "Game(s) have already been added/installed";
    public const string GamesNoRomsMsg = "No matching romset(s) found.";
    /// <summary>
    /// These two follow PackSectorLimit: a pack over 48 sectors needs BIOS 14 (BigPackBios), and
    /// one over 64 cannot be installed.
    /// </summary>
    public const string GamesNeedBios = "Needs BIOS 14 or later (pack over 48 sectors): ";
    public const string GamesTooLarge = "Too large to install (pack over 64 sectors): ";
    public const string GamesFinished = "Game list has been synced!";
    public const string GamesNotBuilt = "Not installed (files could not be prepared): ";
    public const string GamesLoadTitle = "Select ZIP file(s)";
    public const string GamesLoadButton = "Select";
    public const string GamesEmpty = "No games installed.";
    public const string GamesNoConnect = "Connect to see installed games.";

    public const string HomebrewEmpty = "No homebrew installed.";
    public const string HomebrewNoConnect = "Connect to see installed homebrew.";
    public const string HomebrewReadMsg = "Reading homebrew...";
    public const string HomebrewSyncMsg = "Syncing homebrew\n(keep app open)";
    public const string HomebrewCheckMsg = "Checking free space...";
    public const string HomebrewRemoveMsg = "Removing homebrew...";
    public const string HomebrewNamesMsg = "Updating menu names...";
    public const string HomebrewFinished = "Homebrew list has been synced!";
    /// <summary>
    /// Quotes the same 48-sector limit as MaxPackSectorsOld.
    /// </summary>
    public const string HomebrewTooBig = "This game is larger than a game slot (48 sectors).";
    public const string HomebrewError = "Homebrew sync failed. Check the connection and try again.";

    public const string HSSBitKitID = "BitKit ID not found.\n\nPlease contact support@vendor.example";
    public const string HSSAppExpired = "Please update BitKit2 app to enable High Score uploading.";
    public const string HSSNotConnected = "Connect to the BitKit2 to upload high scores.";

    public const string AdminSetupMsg = "Running setup commands...";

}
