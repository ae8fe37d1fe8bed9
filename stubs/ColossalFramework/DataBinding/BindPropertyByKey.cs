// Replacement for the framework library: BindPropertyByKey, a component that sets members of other components from keyed values.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ColossalFramework.DataBinding
{
	// SetProperties takes "key<kSeparator>value<kSeparator>key<kSeparator>value..." and, for every binding
	// with a key given, sets the bound member (field or property) of the bound component to the value.
	public class BindPropertyByKey : MonoBehaviour
	{
		public const char kSeparator = '\u001F';

		[Serializable]
		public class BindingInfo
		{
			public string key;

			public Component component;

			public string memberName;
		}

		public List<BindingInfo> m_Bindings = new List<BindingInfo>();

		public void SetProperties(string data)
		{
			if (data == null)
			{
				return;
			}
			string[] parts = data.Split(kSeparator);
			for (int i = 0; i + 1 < parts.Length; i += 2)
			{
				SetProperty(parts[i], parts[i + 1]);
			}
		}

		public void SetProperty(string key, string value)
		{
			foreach (BindingInfo binding in m_Bindings)
			{
				if (binding.key != key || binding.component == null || string.IsNullOrEmpty(binding.memberName))
				{
					continue;
				}
				Type type = binding.component.GetType();
				PropertyInfo property = type.GetProperty(binding.memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (property != null && property.CanWrite)
				{
					property.SetValue(binding.component, Fit(value, property.PropertyType));
					continue;
				}
				FieldInfo field = type.GetField(binding.memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (field != null)
				{
					field.SetValue(binding.component, Fit(value, field.FieldType));
				}
			}
		}

		private static object Fit(string value, Type type)
		{
			if (type == typeof(string) || type == typeof(object))
			{
				return value;
			}
			if (type.IsEnum)
			{
				return Enum.Parse(type, value, true);
			}
			return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
