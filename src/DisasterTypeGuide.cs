using System;
using ColossalFramework;
using ColossalFramework.IO;

// The warning hint a disaster kind keeps (DisasterInfo.m_disasterWarningGuide).
public class DisasterTypeGuide : GuideTriggerBase
{
}
