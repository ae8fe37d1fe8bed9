using System;
using ColossalFramework;
using UnityEngine;

// A visitor from outside the city.
public class TouristAI : HumanAI
{
}
