// Stand-in for the Unity engine: Animator. Nothing is animated; it holds its parameters and the state played.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum AnimatorCullingMode
	{
		AlwaysAnimate = 0,
		CullUpdateTransforms = 1,
		CullCompletely = 2
	}

	public sealed class Animator : Behaviour
	{
		private Dictionary<int, float> m_floats = new Dictionary<int, float>();
		private Dictionary<int, int> m_ints = new Dictionary<int, int>();

		public float speed { get; set; } = 1f;
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public Avatar avatar { get; set; }
		public AnimatorCullingMode cullingMode { get; set; }
		internal int m_stateHash;

		// The CRC-32 of the name.
		public static int StringToHash(string name)
		{
			uint crc = 0xFFFFFFFFu;
			foreach (char ch in name)
			{
				crc ^= (byte)ch;
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
			}
			return (int)(crc ^ 0xFFFFFFFFu);
		}

		public void Play(string stateName) { m_stateHash = StringToHash(stateName); }
		public void Play(int stateNameHash) { m_stateHash = stateNameHash; }
		public void Play(string stateName, int layer, float normalizedTime) { Play(stateName); }

		public void SetFloat(string name, float value) { m_floats[StringToHash(name)] = value; }
		public void SetFloat(int id, float value) { m_floats[id] = value; }
		public void SetInteger(string name, int value) { m_ints[StringToHash(name)] = value; }
		public void SetInteger(int id, int value) { m_ints[id] = value; }

		// Back to the default state with the parameters cleared.
		public void Rebind()
		{
			m_floats.Clear();
			m_ints.Clear();
			m_stateHash = 0;
		}

		internal override void CopyFrom(Component source, Engine.CloneMap map)
		{
			Animator a = (Animator)source;
			speed = a.speed;
			runtimeAnimatorController = a.runtimeAnimatorController;
			avatar = a.avatar;
			cullingMode = a.cullingMode;
			m_stateHash = a.m_stateHash;
			m_floats = new Dictionary<int, float>(a.m_floats);
			m_ints = new Dictionary<int, int>(a.m_ints);
		}
	}

	public class RuntimeAnimatorController : Object
	{
	}

	public class Avatar : Object
	{
	}

	public static class AnimatorUtility
	{
		// Exposes the skeleton's transforms; the stand-in never hides them, so there is nothing to do.
		public static void DeoptimizeTransformHierarchy(GameObject go)
		{
		}
	}
}
