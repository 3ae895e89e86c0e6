// Jobs of the link (shared/JOBS.md 2-7), through the example's scene and the board stand-in.
using Xunit;

public class LinkJobTests
{
    [Fact]
    public void ConnectOverWiFiShowsTheBoardsVersionsAndGames()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            Assert.Contains("FirmVersion: 41", s.Show("FirmInfo"));
            Assert.Contains("BiosStatus: Bios is up to date.", s.Show("BiosInfo"));
            Assert.Contains("DISCONNECT", s.Show("MainConnectButton"));
        }
    }
}
