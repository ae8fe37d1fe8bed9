using System;
using ColossalFramework;
using UnityEngine;

// A citizen who lives in the city.
public class ResidentAI : HumanAI
{
}
