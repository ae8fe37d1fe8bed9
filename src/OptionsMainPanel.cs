using System;
using ColossalFramework.UI;
using UnityEngine;

// The options window; its pages (gameplay, audio, key mapping...) are child panels.
public class OptionsMainPanel : UICustomControl
{
}
