/*
 * Starts a disaster that already exists in the disaster list when this trigger effect fires; the
 * disaster is named by its slot index, which is saved and loaded as one 16-bit value. Slot 0, a
 * missing manager, a slot without the Created flag, or a disaster with no prefab makes Activate do
 * nothing.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;

// Starts a disaster placed beforehand in the scenario editor.
public class DisasterEffect : TriggerEffect
{
	private ushort m_disaster;

	public ushort GetDisaster()
	{
		return m_disaster;
	}

	public void SetDisaster(ushort disaster)
	{
		m_disaster = disaster;
	}

	public override void Activate()
	{
		if (m_disaster == 0 || !Singleton<DisasterManager>.exists)
		{
			return;
		}
		DisasterManager disasterManager = Singleton<DisasterManager>.instance;
		if ((disasterManager.m_disasters.m_buffer[m_disaster].m_flags & DisasterData.Flags.Created) == DisasterData.Flags.None)
		{
			return;
		}
		DisasterInfo info = disasterManager.m_disasters.m_buffer[m_disaster].Info;
		if ((object)info != null)
		{
			// StartNow does nothing if the disaster is already emerging, active, clearing or
			// finished.
			info.m_disasterAI.StartNow(m_disaster, ref disasterManager.m_disasters.m_buffer[m_disaster]);
		}
	}

	public override void Serialize(DataSerializer s)
	{
		s.WriteUInt16(m_disaster);
	}

	public override void Deserialize(DataSerializer s)
	{
		m_disaster = (ushort)s.ReadUInt16();
	}
}
