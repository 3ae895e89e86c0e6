// Stand-in for the game engine's text add-on (TMPro): TMP_Text / TextMeshProUGUI, TMP_InputField
// and TMP_Dropdown, keeping their text, options and values and firing their events.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_Text : Graphic
	{
		public string text = "";
		public float fontSize = 36f;
		public RectTransform rectTransform => transform as RectTransform;
		// No layout: the width is estimated from the characters.
		public Bounds textBounds => new Bounds { size = new Vector3(text.Length * fontSize * 0.6f, fontSize, 0) };
		public void ForceMeshUpdate() { }
		public float alpha
		{
			get => color.a;
			set => color = new Color(color.r, color.g, color.b, value);
		}
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TMP_InputField : Selectable
	{
		public class OnChangeEvent : UnityEvent<string> { }
		public class SubmitEvent : UnityEvent<string> { }
		public OnChangeEvent onValueChanged = new OnChangeEvent();
		public SubmitEvent onEndEdit = new SubmitEvent();
		public delegate char OnValidateInput(string text, int charIndex, char addedChar);
		// Checks each typed character (the host's typing goes through it), not text set by code.
		public OnValidateInput onValidateInput;
		string value = "";
		public string text
		{
			get => value;
			set { string n = value ?? ""; if (n == this.value) return; this.value = n; onValueChanged.Invoke(n); }
		}
	}

	public class TMP_Dropdown : Selectable
	{
		public class OptionData
		{
			public string text;
			public OptionData() { }
			public OptionData(string text) { this.text = text; }
		}
		public class DropdownEvent : UnityEvent<int> { }
		public List<OptionData> options = new List<OptionData>();
		public DropdownEvent onValueChanged = new DropdownEvent();
		int v;
		public int value
		{
			get => v;
			set
			{
				int n = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
				if (n == v) return;
				v = n;
				onValueChanged.Invoke(n);
			}
		}
		public void SetValueWithoutNotify(int input) => v = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
		public void ClearOptions() { options.Clear(); v = 0; }
		public void AddOptions(List<string> list) { foreach (string s in list) options.Add(new OptionData(s)); }
		public void RefreshShownValue() { }
	}
}
