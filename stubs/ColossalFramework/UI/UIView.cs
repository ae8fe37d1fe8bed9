// Replacement for the framework's UI: the root view (focus, modal stack, panel library), custom controls, templates and input.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ColossalFramework.UI
{
	// The root of a UI tree: its child GameObjects hold the top-level components.
	public class UIView : MonoBehaviour
	{
		public delegate void ModalPoppedCallback(UIComponent component);
		public delegate void ModalPoppedReturnCallback(UIComponent component, int ret);
		public delegate void PlaySoundDelegate(AudioClip clip, float volume, bool ignoreMute);

		private struct Modal
		{
			public UIComponent component;
			public ModalPoppedCallback popped;
			public ModalPoppedReturnCallback poppedReturn;
		}

		private static readonly List<UIView> s_Views = new List<UIView>();
		private static readonly List<Modal> s_Modals = new List<Modal>();
		private static readonly UIPanelLibrary s_Library = new UIPanelLibrary();
		private static UIComponent s_ActiveComponent;

		public static PlaySoundDelegate playSoundDelegate;

		public int fixedHeight = 1080;
		public Camera uiCamera;
		public UITextureAtlas defaultAtlas;
		public UIComponent panelsLibraryModalEffect;

		private UIComponent m_DefaultTooltipBox;

		private void Awake()
		{
			if (!s_Views.Contains(this))
			{
				s_Views.Add(this);
			}
		}

		private void OnDestroy()
		{
			s_Views.Remove(this);
		}

		// The first view, made when there is none yet.
		public static UIView GetAView()
		{
			for (int i = s_Views.Count - 1; i >= 0; i--)
			{
				if (s_Views[i] == null)
				{
					s_Views.RemoveAt(i);
				}
			}
			if (s_Views.Count == 0)
			{
				return new GameObject("UIView").AddComponent<UIView>();
			}
			return s_Views[0];
		}

		// The tooltip box of the components that have none of their own: a hidden label, made on first use.
		public UIComponent defaultTooltipBox
		{
			get
			{
				if (m_DefaultTooltipBox == null)
				{
					m_DefaultTooltipBox = AddUIComponent(typeof(UILabel));
					m_DefaultTooltipBox.name = "DefaultTooltip";
					m_DefaultTooltipBox.Hide();
				}
				return m_DefaultTooltipBox;
			}
		}

		public static UIPanelLibrary library
		{
			get { return s_Library; }
		}

		// Shows or hides the UI: turns every view's camera on or off (the components keep their state).
		public static void Show(bool show)
		{
			foreach (UIView view in s_Views.ToArray())
			{
				if (view != null && view.uiCamera != null)
				{
					view.uiCamera.enabled = show;
				}
			}
		}

		// Top-level components of this view.
		private List<UIComponent> roots
		{
			get
			{
				List<UIComponent> list = new List<UIComponent>();
				for (int i = 0; i < transform.childCount; i++)
				{
					UIComponent c = transform.GetChild(i).GetComponent<UIComponent>();
					if (c != null)
					{
						list.Add(c);
					}
				}
				return list;
			}
		}

		// A component named searchName in this view: a top-level one, or the first found below them.
		public T FindUIComponent<T>(string searchName) where T : UIComponent
		{
			List<UIComponent> top = roots;
			foreach (UIComponent c in top)
			{
				if (c.name == searchName && c is T)
				{
					return (T)c;
				}
			}
			foreach (UIComponent c in top)
			{
				T found = c.Find<T>(searchName);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public static UIComponent Find(string searchName)
		{
			return Find<UIComponent>(searchName);
		}

		public static T Find<T>(string searchName) where T : UIComponent
		{
			foreach (UIView view in s_Views.ToArray())
			{
				if (view != null)
				{
					T found = view.FindUIComponent<T>(searchName);
					if (found != null)
					{
						return found;
					}
				}
			}
			return null;
		}

		public UIComponent AddUIComponent(Type type)
		{
			GameObject go = new GameObject(type.Name);
			go.transform.SetParent(transform, false);
			return (UIComponent)go.AddComponent(type);
		}

		// Logs the exception and shows it in the library's ExceptionPanel when there is one.
		public static void ForwardException(Exception e)
		{
			Debug.LogException(e);
			UIComponent panel = library.Get("ExceptionPanel");
			if (panel == null)
			{
				return;
			}
			string message = e.Message;
			if (e.InnerException != null)
			{
				message = message + "\n" + e.InnerException.Message;
			}
			library.ShowModal("ExceptionPanel");
			foreach (MonoBehaviour behaviour in panel.GetComponents<MonoBehaviour>())
			{
				MethodInfo setMessage = behaviour.GetType().GetMethod("SetMessage", new Type[] { typeof(string), typeof(string), typeof(bool) });
				if (setMessage != null)
				{
					setMessage.Invoke(behaviour, new object[] { e.GetType().Name, message, true });
					break;
				}
			}
		}

		// Focus

		public static UIComponent activeComponent
		{
			get
			{
				if (s_ActiveComponent == null)
				{
					s_ActiveComponent = null; // drop a destroyed one
				}
				return s_ActiveComponent;
			}
		}

		// Moves the focus: the old component loses it, the new one (and each parent newly containing it) gets it.
		public static void SetFocus(UIComponent component)
		{
			UIComponent old = activeComponent;
			if (old == component)
			{
				return;
			}
			s_ActiveComponent = component;
			if (old != null)
			{
				old.OnLostFocus(new UIFocusEventParameter(old, component, old));
			}
			if (component != null)
			{
				UIFocusEventParameter p = new UIFocusEventParameter(component, component, old);
				component.OnGotFocus(p);
				for (UIComponent c = component; c != null; c = c.parent)
				{
					bool hadFocus = false;
					for (UIComponent o = old; o != null; o = o.parent)
					{
						if (o == c)
						{
							hadFocus = true;
							break;
						}
					}
					if (!hadFocus)
					{
						c.OnEnterFocus(p);
					}
				}
			}
		}

		// A text field has the keyboard.
		public static bool HasInputFocus()
		{
			return activeComponent is UITextField;
		}

		public static bool IsInsideUI()
		{
			return UIInput.hoveredComponent != null;
		}

		// The hover cursor of the component under the mouse (or of its nearest parent that has one).
		public static CursorInfo activeCursor
		{
			get
			{
				for (UIComponent c = UIInput.hoveredComponent; c != null; c = c.parent)
				{
					if (c.hoverCursor != null)
					{
						return c.hoverCursor;
					}
				}
				return null;
			}
		}

		// Modal stack

		public static void PushModal(UIComponent component)
		{
			PushModal(component, (ModalPoppedCallback)null);
		}

		public static void PushModal(UIComponent component, ModalPoppedCallback callback)
		{
			s_Modals.Add(new Modal { component = component, popped = callback });
		}

		public static void PushModal(UIComponent component, ModalPoppedReturnCallback callback)
		{
			s_Modals.Add(new Modal { component = component, poppedReturn = callback });
		}

		public static UIComponent PopModal()
		{
			return PopModal(-1);
		}

		private static UIComponent PopModal(int ret)
		{
			if (s_Modals.Count == 0)
			{
				return null;
			}
			Modal top = s_Modals[s_Modals.Count - 1];
			s_Modals.RemoveAt(s_Modals.Count - 1);
			top.popped?.Invoke(top.component);
			top.poppedReturn?.Invoke(top.component, ret);
			return top.component;
		}

		public static void PopAllModal()
		{
			while (s_Modals.Count > 0)
			{
				PopModal();
			}
		}

		public static UIComponent GetModalComponent()
		{
			return s_Modals.Count > 0 ? s_Modals[s_Modals.Count - 1].component : null;
		}

		public static bool HasModalInput()
		{
			return s_Modals.Count > 0;
		}

		// Pops component when it is the top modal, passing ret to its callback.
		internal static void PopModalOf(UIComponent component, int ret)
		{
			if (s_Modals.Count > 0 && s_Modals[s_Modals.Count - 1].component == component)
			{
				PopModal(ret);
			}
		}

		// Screen and GUI space: the layout is fixedHeight units high, with the screen's aspect.

		public Vector2 GetScreenResolution()
		{
			return new Vector2(Mathf.Round(fixedHeight * (float)Screen.width / Screen.height), fixedHeight);
		}

		// Screen pixels per UI unit.
		public float inputScale
		{
			get { return (float)Screen.height / fixedHeight; }
		}

		// UI units per screen pixel.
		public float ratio
		{
			get { return (float)fixedHeight / Screen.height; }
		}

		// World units per UI unit (the view spans 2 units high).
		public float PixelsToUnits()
		{
			return 2f / fixedHeight;
		}

		// A point in UI units with y up from the bottom to the GUI's y down from the top.
		public Vector2 ScreenPointToGUI(Vector2 point)
		{
			return new Vector2(point.x, GetScreenResolution().y - point.y);
		}

		public Vector2 WorldPointToGUI(Camera camera, Vector3 worldPoint)
		{
			Vector3 screen = (camera ?? Camera.main).WorldToScreenPoint(worldPoint);
			return ScreenPointToGUI(new Vector2(screen.x, screen.y) / inputScale);
		}
	}

	// The view's panels, by name: each is the component of that name in a view.
	public class UIPanelLibrary
	{
		public UIComponent Get(string name)
		{
			return UIView.Find(name);
		}

		public T Get<T>(string name) where T : MonoBehaviour
		{
			UIComponent c = Get(name);
			return c != null ? c.GetComponent<T>() : null;
		}

		public UIComponent Show(string name)
		{
			return Show(name, false, false);
		}

		public UIComponent Show(string name, bool bringToFront, bool focus)
		{
			UIComponent c = Get(name);
			if (c == null)
			{
				return null;
			}
			c.Show();
			if (bringToFront)
			{
				c.BringToFront();
			}
			if (focus)
			{
				c.Focus();
			}
			return c;
		}

		public T Show<T>(string name) where T : MonoBehaviour
		{
			return Show<T>(name, false, false);
		}

		public T Show<T>(string name, bool bringToFront) where T : MonoBehaviour
		{
			return Show<T>(name, bringToFront, false);
		}

		public T Show<T>(string name, bool bringToFront, bool focus) where T : MonoBehaviour
		{
			UIComponent c = Show(name, bringToFront, focus);
			return c != null ? c.GetComponent<T>() : null;
		}

		public UIComponent ShowModal(string name)
		{
			return ShowModal(name, (UIView.ModalPoppedReturnCallback)null);
		}

		// Shows the panel on top of the modal stack; callback gets the value it is hidden with.
		public UIComponent ShowModal(string name, UIView.ModalPoppedReturnCallback callback)
		{
			UIComponent c = Get(name);
			if (c == null)
			{
				return null;
			}
			UIView.PushModal(c, callback);
			c.Show();
			c.BringToFront();
			c.Focus();
			return c;
		}

		public T ShowModal<T>(string name) where T : MonoBehaviour
		{
			return ShowModal<T>(name, (UIView.ModalPoppedReturnCallback)null);
		}

		public T ShowModal<T>(string name, bool focus) where T : MonoBehaviour
		{
			UIComponent c = Get(name);
			if (c == null)
			{
				return null;
			}
			UIView.PushModal(c, (UIView.ModalPoppedReturnCallback)null);
			c.Show();
			c.BringToFront();
			if (focus)
			{
				c.Focus();
			}
			return c.GetComponent<T>();
		}

		public T ShowModal<T>(string name, UIView.ModalPoppedReturnCallback callback) where T : MonoBehaviour
		{
			UIComponent c = ShowModal(name, callback);
			return c != null ? c.GetComponent<T>() : null;
		}

		public void Hide(string name)
		{
			Hide(name, -1);
		}

		public T Hide<T>(string name) where T : MonoBehaviour
		{
			Hide(name, -1);
			return Get<T>(name);
		}

		// Hides the panel; when it is the top modal it is popped and its callback gets ret.
		public void Hide(string name, int ret)
		{
			UIComponent c = Get(name);
			if (c == null)
			{
				return;
			}
			c.Hide();
			UIView.PopModalOf(c, ret);
		}
	}

	// A script beside a UI component on the same GameObject.
	public class UICustomControl : MonoBehaviour
	{
		public UIComponent component
		{
			get { return GetComponent<UIComponent>(); }
		}

		public UIComponent Find(string searchName)
		{
			UIComponent c = component;
			return c != null ? c.Find(searchName) : null;
		}

		public T Find<T>(string searchName) where T : UIComponent
		{
			UIComponent c = component;
			return c != null ? c.Find<T>(searchName) : null;
		}
	}

	// Templates by name: the children of a template manager's GameObject; Get gives a copy (null for an unknown name).
	public class UITemplateManager : MonoBehaviour
	{
		private static UITemplateManager s_Instance;
		private static readonly Dictionary<string, List<GameObject>> s_Instances = new Dictionary<string, List<GameObject>>();

		private void Awake()
		{
			s_Instance = this;
		}

		private void OnDestroy()
		{
			if (s_Instance == this)
			{
				s_Instance = null;
			}
		}

		private static GameObject GetTemplate(string name)
		{
			if (s_Instance == null)
			{
				return null;
			}
			Transform t = s_Instance.transform.Find(name);
			return t != null ? t.gameObject : null;
		}

		public static UIComponent Peek(string name)
		{
			GameObject template = GetTemplate(name);
			return template != null ? template.GetComponent<UIComponent>() : null;
		}

		public static GameObject GetAsGameObject(string name)
		{
			GameObject template = GetTemplate(name);
			if (template == null)
			{
				return null;
			}
			GameObject copy = UnityEngine.Object.Instantiate(template);
			copy.name = name;
			copy.SetActive(true);
			if (!s_Instances.TryGetValue(name, out List<GameObject> list))
			{
				s_Instances[name] = list = new List<GameObject>();
			}
			list.Add(copy);
			return copy;
		}

		public static T Get<T>(string name) where T : Component
		{
			GameObject copy = GetAsGameObject(name);
			return copy != null ? copy.GetComponent<T>() : null;
		}

		// Detaches and destroys one copy made from the template name.
		public static void RemoveInstance(string name, UIComponent instance)
		{
			if (instance == null)
			{
				return;
			}
			if (s_Instances.TryGetValue(name, out List<GameObject> list))
			{
				list.Remove(instance.gameObject);
			}
			if (instance.parent != null)
			{
				instance.parent.RemoveUIComponent(instance);
			}
			UnityEngine.Object.Destroy(instance.gameObject);
		}

		// Detaches and destroys every copy made from the template name.
		public static void ClearInstances(string name)
		{
			if (!s_Instances.TryGetValue(name, out List<GameObject> list))
			{
				return;
			}
			s_Instances.Remove(name);
			foreach (GameObject go in list)
			{
				if (go == null)
				{
					continue;
				}
				UIComponent c = go.GetComponent<UIComponent>();
				if (c != null && c.parent != null)
				{
					c.parent.RemoveUIComponent(c);
				}
				UnityEngine.Object.Destroy(go);
			}
		}
	}

	// A custom control receiving the key events that enter the UI while it is enabled.
	public class UIKeyShortcuts : UICustomControl
	{
		private void OnEnable()
		{
			UIInput.eventProcessKeyEvent += OnProcessKeyEvent;
		}

		private void OnDisable()
		{
			UIInput.eventProcessKeyEvent -= OnProcessKeyEvent;
		}

		protected virtual void OnProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
		{
		}
	}

	// Keyboard and mouse state of the UI: Input reports nothing, so nothing is hovered until input is processed.
	public static class UIInput
	{
		public delegate void ProcessKeyEventHandler(EventType eventType, KeyCode keyCode, EventModifiers modifiers);

		public static event ProcessKeyEventHandler eventProcessKeyEvent;

		private static int s_MouseUsedFrame = -1;

		public static UIComponent hoveredComponent { get; private set; }

		// Marks the mouse as used this frame, so the UI leaves it to the caller.
		public static void MouseUsed()
		{
			s_MouseUsedFrame = Time.frameCount;
		}

		// A key event entering the UI: raised to the listeners, then a key down goes to the focused component and up its parents until used.
		public static void ProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
		{
			eventProcessKeyEvent?.Invoke(eventType, keyCode, modifiers);
			if (eventType != EventType.KeyDown)
			{
				return;
			}
			UIComponent focused = UIView.activeComponent;
			if (focused == null)
			{
				return;
			}
			UIKeyEventParameter p = new UIKeyEventParameter(focused, keyCode, modifiers);
			for (UIComponent c = focused; c != null && !p.used; c = c.parent)
			{
				c.OnKeyDown(p);
			}
		}
	}
}

namespace ColossalFramework
{
	// A mouse cursor: its image and the image's hot spot.
	public class CursorInfo : ScriptableObject
	{
		public Texture2D m_texture;
		public Vector2 m_hotspot;
	}
}
