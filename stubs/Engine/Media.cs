// Stand-in for the game engine's (Unity) scene components and assets that draw, sound or animate:
// RectTransform, Canvas, CanvasGroup, Animator (bool parameters), ParticleSystem, AudioSource (no
// sound), Texture, Texture2D (LoadImage decodes PNG/JPG, pixel rows bottom-up as the engine gives
// them) and Sprite. Nothing is drawn or played.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
	}

	public struct Bounds
	{
		public Vector3 size;
	}

	public class RectTransform : Transform
	{
		public enum Axis { Horizontal, Vertical }
		public Vector2 sizeDelta;
		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
		}
	}

	public class Canvas : Behaviour
	{
		public static void ForceUpdateCanvases() { }
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
		public bool interactable = true;
	}

	public class Animator : Behaviour
	{
		Dictionary<string, bool> bools = new Dictionary<string, bool>();
		public bool GetBool(string name) => bools.TryGetValue(name, out bool b) && b;
		public void SetBool(string name, bool value) => bools[name] = value;
	}

	public class ParticleSystem : Component
	{
		bool stopped;
		public bool isPlaying => !stopped && gameObject.activeInHierarchy;
		public void Stop(bool withChildren = true)
		{
			stopped = true;
			if (withChildren)
				foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) p.stopped = true;
		}
	}

	public class AudioSource : Behaviour
	{
		public int playCount;
		public void Play() => playCount++;
	}

	public enum TextureFormat { RGBA32 = 4 }
	public enum FilterMode { Point, Bilinear, Trilinear }

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
		public FilterMode filterMode;
	}

	public class Texture2D : Texture
	{
		Color32[] pixels;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		// Decodes PNG or JPG; row 0 of the pixels is the bottom of the picture.
		public bool LoadImage(byte[] data)
		{
			ImageResult img;
			try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
			catch (Exception) { return false; }
			width = img.Width;
			height = img.Height;
			pixels = new Color32[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					int s = ((height - 1 - y) * width + x) * 4;
					pixels[y * width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
				}
			return true;
		}

		public bool isReadable => true;
		public Color32[] GetPixels32() => (Color32[])pixels.Clone();
		public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
		public void Apply() { }
	}

	public class Sprite : Object { }
}

// The scripts import this namespace without using a member of it; one type keeps it in being.
namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On }
}
