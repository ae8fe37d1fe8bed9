// Replacement for the framework's UI: sliders, scrollbars, progress bars, radial charts, graphs and colour controls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ColossalFramework.UI
{
	// A slider: value kept within minValue..maxValue and on multiples of stepSize.
	public class UISlider : UIInteractiveComponent
	{
		[SerializeField]
		private float m_Value;
		[SerializeField]
		private float m_MinValue;
		[SerializeField]
		private float m_MaxValue = 100f;
		[SerializeField]
		private float m_StepSize = 1f;

		public UIComponent thumbObject;
		public float scrollWheelAmount = 1f;

		public event PropertyChangedEventHandler<float> eventValueChanged;

		public float minValue
		{
			get { return m_MinValue; }
			set
			{
				m_MinValue = value;
				this.value = m_Value;
			}
		}

		public float maxValue
		{
			get { return m_MaxValue; }
			set
			{
				m_MaxValue = value;
				this.value = m_Value;
			}
		}

		public float stepSize
		{
			get { return m_StepSize; }
			set
			{
				m_StepSize = Mathf.Max(0f, value);
				this.value = m_Value;
			}
		}

		public float value
		{
			get { return m_Value; }
			set
			{
				if (m_StepSize > 0f)
				{
					value = Mathf.Round(value / m_StepSize) * m_StepSize;
				}
				value = Mathf.Max(m_MinValue, Mathf.Min(m_MaxValue, value));
				if (m_Value != value)
				{
					m_Value = value;
					eventValueChanged?.Invoke(this, value);
				}
			}
		}
	}

	// A scrollbar: value within minValue..maxValue on multiples of stepSize; its buttons move it by incrementAmount.
	public class UIScrollbar : UIInteractiveComponent
	{
		[SerializeField]
		private float m_StepSize = 1f;
		[SerializeField]
		private float m_Value;
		[SerializeField]
		private float m_MinValue;
		[SerializeField]
		private float m_MaxValue = 100f;

		public UIComponent incrementButton;
		public UIComponent decrementButton;
		public float incrementAmount = 1f;

		public event PropertyChangedEventHandler<float> eventValueChanged;

		public float minValue
		{
			get { return m_MinValue; }
			set
			{
				m_MinValue = value;
				this.value = m_Value;
			}
		}

		public float maxValue
		{
			get { return m_MaxValue; }
			set
			{
				m_MaxValue = value;
				this.value = m_Value;
			}
		}

		public float value
		{
			get { return m_Value; }
			set
			{
				if (m_StepSize > 0f)
				{
					value = Mathf.Round(value / m_StepSize) * m_StepSize;
				}
				// In this stub the value can reach maxValue itself, unlike the framework's
				// scrollbar, which stops it at maxValue minus the scrollbar's scrollSize.
				value = Mathf.Max(m_MinValue, Mathf.Min(m_MaxValue, value));
				if (m_Value != value)
				{
					m_Value = value;
					eventValueChanged?.Invoke(this, value);
				}
			}
		}

		public float stepSize
		{
			get { return m_StepSize; }
			set
			{
				m_StepSize = Mathf.Max(0f, value);
				this.value = m_Value;
			}
		}

		// A click on the increment or decrement button (a child) moves the value by incrementAmount.
		protected override void OnClick(UIMouseEventParameter p)
		{
			if (incrementButton != null && p.source == incrementButton)
			{
				value = m_Value + incrementAmount;
			}
			else if (decrementButton != null && p.source == decrementButton)
			{
				value = m_Value - incrementAmount;
			}
			base.OnClick(p);
		}
	}

	public class UIProgressBar : UIInteractiveComponent
	{
		[SerializeField]
		private float m_Value;
		[SerializeField]
		private float m_MinValue;
		[SerializeField]
		private float m_MaxValue = 1f;

		public Color32 progressColor = new Color32(255, 255, 255, 255);

		public event PropertyChangedEventHandler<float> eventValueChanged;

		public float minValue
		{
			get { return m_MinValue; }
			set
			{
				m_MinValue = value;
				this.value = m_Value;
			}
		}

		public float maxValue
		{
			get { return m_MaxValue; }
			set
			{
				m_MaxValue = value;
				this.value = m_Value;
			}
		}

		public float value
		{
			get { return m_Value; }
			set
			{
				value = Mathf.Max(m_MinValue, Mathf.Min(m_MaxValue, value));
				if (m_Value != value)
				{
					m_Value = value;
					eventValueChanged?.Invoke(this, value);
				}
			}
		}
	}

	// A pie chart: each slice spans startValue..endValue (fractions of the whole, one after another).
	public class UIRadialChart : UIComponent
	{
		[Serializable]
		public class SliceSettings
		{
			public float startValue;
			public float endValue;
			public Color32 innerColor = new Color32(255, 255, 255, 255);
			public Color32 outterColor = new Color32(255, 255, 255, 255);
		}

		[SerializeField]
		private List<SliceSettings> m_Slices = new List<SliceSettings>();

		public string spriteName;

		public SliceSettings GetSlice(int index)
		{
			while (m_Slices.Count <= index)
			{
				m_Slices.Add(new SliceSettings());
			}
			return m_Slices[index];
		}

		// Percentages (of 100).
		public void SetValues(params int[] percentages)
		{
			float[] values = new float[percentages.Length];
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = percentages[i] * 0.01f;
			}
			SetValues(values);
		}

		// Fractions (of 1).
		public void SetValues(params float[] values)
		{
			float start = 0f;
			for (int i = 0; i < values.Length; i++)
			{
				SliceSettings slice = GetSlice(i);
				slice.startValue = start;
				start = Mathf.Clamp01(start + values[i]);
				slice.endValue = start;
			}
		}
	}

	// A line graph: named curves of samples over StartTime..EndTime.
	public class UIGraph : UIComponent
	{
		public class CurveSettings
		{
			public string name;
			public string description;
			public float[] points;
			public float width;
			public Color32 color;
			public float maxValue;
		}

		[SerializeField]
		private List<CurveSettings> m_Curves = new List<CurveSettings>();

		public DateTime StartTime;
		public DateTime EndTime;

		public void AddCurve(string name, string description, float[] points, float width, Color32 color, float maxValue)
		{
			RemoveCurve(name);
			m_Curves.Add(new CurveSettings { name = name, description = description, points = points, width = width, color = color, maxValue = maxValue });
		}

		public void RemoveCurve(string name)
		{
			m_Curves.RemoveAll(c => c.name == name);
		}

		public void Clear()
		{
			m_Curves.Clear();
		}
	}

	// A colour field: a click opens its colour picker (under the view) and another closes it; the picker's colour becomes
	// selectedColor (raising eventSelectedColorChanged), and closing raises eventSelectedColorReleased.
	public class UIColorField : UIInteractiveComponent
	{
		public delegate void PopupEventHandler(UIColorField dropdown, UIColorPicker popup, ref bool overridden);

		[SerializeField]
		private Color m_SelectedColor = Color.white;
		private UIColorPicker m_Popup;

		public event PropertyChangedEventHandler<Color> eventSelectedColorChanged;
		public event PropertyChangedEventHandler<Color> eventSelectedColorReleased;
		public event PopupEventHandler eventColorPickerOpen;
		public event PopupEventHandler eventColorPickerClose;

		public Color selectedColor
		{
			get { return m_SelectedColor; }
			set
			{
				if (m_SelectedColor != value)
				{
					m_SelectedColor = value;
					eventSelectedColorChanged?.Invoke(this, value);
				}
			}
		}

		protected override void OnClick(UIMouseEventParameter p)
		{
			if (m_Popup == null)
			{
				m_Popup = GetUIView().AddUIComponent(typeof(UIColorPicker)) as UIColorPicker;
				m_Popup.color = m_SelectedColor;
				m_Popup.owner = this;
				bool overridden = false;
				eventColorPickerOpen?.Invoke(this, m_Popup, ref overridden);
			}
			else
			{
				UIColorPicker popup = m_Popup;
				m_Popup = null;
				bool overridden = false;
				eventColorPickerClose?.Invoke(this, popup, ref overridden);
				eventSelectedColorReleased?.Invoke(this, m_SelectedColor);
				popup.owner = null;
				UnityEngine.Object.Destroy(popup.gameObject);
			}
			base.OnClick(p);
		}
	}

	// A colour picker; its colour goes to the colour field that opened it.
	public class UIColorPicker : UIComponent
	{
		[SerializeField]
		private Color m_Color = Color.white;

		internal UIColorField owner;

		public Color color
		{
			get { return m_Color; }
			set
			{
				m_Color = value;
				if (owner != null)
				{
					owner.selectedColor = value;
				}
			}
		}
	}
}
