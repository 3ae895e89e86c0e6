// Stand-in for the game engine's (Unity) UI components (UnityEngine.UI: Selectable, Button,
// Toggle, Slider, Image, RawImage, Text, ScrollRect) and the event system namespace. They keep
// their state and fire their events as the engine does; nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Graphic : Behaviour
	{
		public Color color = Color.white;
	}

	public class Image : Graphic
	{
		public Sprite sprite;
		public Sprite overrideSprite;
	}

	public class RawImage : Graphic
	{
		public Texture texture;
	}

	public class Text : Graphic
	{
		public string text = "";
	}

	public class Selectable : Behaviour
	{
		public bool interactable = true;
		public Graphic targetGraphic;
		// The graphic on the same object, as a scene sets it.
		public Image image
		{
			get => (targetGraphic ?? (targetGraphic = GetComponent<Image>())) as Image;
			set => targetGraphic = value;
		}
	}

	public class Button : Selectable
	{
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick = new ButtonClickedEvent();
	}

	public class Toggle : Selectable
	{
		public class ToggleEvent : UnityEvent<bool> { }
		public ToggleEvent onValueChanged = new ToggleEvent();
		bool on;
		public bool isOn
		{
			get => on;
			set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
		}
		public void SetIsOnWithoutNotify(bool value) => on = value;
	}

	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }
		public SliderEvent onValueChanged = new SliderEvent();
		public float minValue = 0f, maxValue = 1f;
		float v;
		public float value
		{
			get => v;
			set
			{
				float n = Mathf.Clamp(value, minValue, maxValue);
				if (n == v) return;
				v = n;
				onValueChanged.Invoke(n);
			}
		}
	}

	public class ScrollRect : Behaviour
	{
		public float verticalNormalizedPosition;
	}
}

namespace UnityEngine.EventSystems
{
	public class EventSystem : Behaviour { }
}
