/*
 * Records a set of bones as a flat array, and rebuilds that hierarchy later under a target object.
 * Init stores each bone's local position, rotation and scale, and its parent as an index into the
 * same array. ExtractData recreates the bones as new GameObjects in that same order, links their
 * parents, applies the stored values, and hands the array to the first SkinnedMeshRenderer found
 * under the target.
 */
using System;
using UnityEngine;

[Serializable]
public class BoneTransformHierarchy : ScriptableObject
{
	[Serializable]
	public class BoneData : ScriptableObject
	{
		public string m_Name;

		public Vector3 m_Position;

		public Quaternion m_Rotation;

		public Vector3 m_Scale;

		public int m_ParentIndex;
	}

	public BoneData[] m_Bones;

	public void Init(Transform[] bones)
	{
		m_Bones = new BoneData[bones.Length];
		for (int i = 0; i < bones.Length; i++)
		{
			// Each bone record is created as its own asset instance, so one hierarchy owns one
			// record per input bone.
			m_Bones[i] = ScriptableObject.CreateInstance<BoneData>();
			m_Bones[i].m_Name = bones[i].name;
			m_Bones[i].m_Position = bones[i].transform.localPosition;
			m_Bones[i].m_Rotation = bones[i].transform.localRotation;
			m_Bones[i].m_Scale = bones[i].transform.localScale;
			// The default of -1 remains when the parent is not in the input array, including a
			// bone with no parent at all.
			m_Bones[i].m_ParentIndex = -1;
			for (int j = 0; j < bones.Length; j++)
			{
				if (bones[i].parent == bones[j])
				{
					m_Bones[i].m_ParentIndex = j;
					break;
				}
			}
		}
	}

	public void ExtractData(GameObject target)
	{
		Transform[] transforms = new Transform[m_Bones.Length];
		for (int i = 0; i < m_Bones.Length; i++)
		{
			transforms[i] = new GameObject().transform;
			transforms[i].name = m_Bones[i].m_Name;
		}
		for (int j = 0; j < m_Bones.Length; j++)
		{
			if (m_Bones[j].m_ParentIndex == -1)
			{
				// Bones whose parent was outside the recorded array are attached directly to the
				// target.
				transforms[j].parent = target.transform;
			}
			else
			{
				transforms[j].parent = transforms[m_Bones[j].m_ParentIndex];
			}
		}
		// Local values are applied only after every parent is linked, because assigning a parent
		// in Unity keeps the world pose and would change the local values.
		for (int k = 0; k < m_Bones.Length; k++)
		{
			transforms[k].transform.localPosition = m_Bones[k].m_Position;
			transforms[k].transform.localRotation = m_Bones[k].m_Rotation;
			transforms[k].transform.localScale = m_Bones[k].m_Scale;
		}
		SkinnedMeshRenderer skinnedRenderer = target.GetComponentInChildren<SkinnedMeshRenderer>();
		if ((UnityEngine.Object)skinnedRenderer != (UnityEngine.Object)null)
		{
			skinnedRenderer.bones = transforms;
		}
	}
}
