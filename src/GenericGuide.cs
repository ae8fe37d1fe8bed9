using System;
using ColossalFramework;
using ColossalFramework.IO;

// A hint that needs no subject: its texts come from the guide info as they are.
public class GenericGuide : GuideTriggerBase
{
	public class GenericActivationInfo : ActivationInfo
	{
		public GenericActivationInfo(GuideInfo guideInfo) : base(guideInfo)
		{
		}
	}

	public void Activate(GuideInfo guideInfo)
	{
		if (CanActivate(guideInfo))
		{
			Activate(guideInfo, new GenericActivationInfo(guideInfo));
		}
	}
}
