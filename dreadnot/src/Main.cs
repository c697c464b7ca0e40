/*
 * Toggles two clothing component slots on the player character when configured keys are pressed.
 * The constructor hooks the key and tick events. On each key down, findSuitField reads two key
 * codes and two slot numbers from the ini file. The matching slot's drawable is then flipped
 * between 1 and 0 and applied through a native call. Each slot keeps its toggle state in its own
 * field across presses.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Windows.Forms;

namespace dreadnot
{
    public class Main : GTA.Script
    {
        bool isPressed = false;
        string iniLoc = "scripts\\dreadnot.ini";
        /// <summary>
        /// Both fields start at 1, and the handlers only ever store 0 or 1 in them.
        /// </summary>
        int drawable1 = 1, drawable2 = 1;

        public Main()
        {
            KeyDown += Main_KeyDown;
            KeyUp += Main_KeyUp;
            Tick += Main_Tick;
        }

        private void Main_KeyDown(object sender, KeyEventArgs e)
        {
            if (iniLoc.Length > 1)
            {
                // Settings are reread on every key press; a missing file, or a missing or
                // non-numeric value, makes the press do nothing.
                Keys key1, key2;
                int componentId1, componentId2;
                try
                {
                    // Keys are stored in the ini as integer Keys codes and are cast without any
                    // range check.
                    key1 = (Keys)int.Parse(findSuitField(iniLoc, "Key1"));
                    key2 = (Keys)int.Parse(findSuitField(iniLoc, "Key2"));
                    componentId1 = int.Parse(findSuitField(iniLoc, "drawableId1"));
                    componentId2 = int.Parse(findSuitField(iniLoc, "drawableId2"));
                }
                catch (Exception)
                {
                    return;
                }

                if (e.KeyCode == key1)
                {
                    if (drawable1 == 1)
                    {
                        drawable1 = 0;
                    }
                    else if (drawable1 == 0)
                    {
                        drawable1 = 1;
                    }
                    // The drawableId1 setting names the component slot. Its drawable is set with
                    // texture 0; the first press sets 0, the next 1.
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION, Game.Player.Character, componentId1, drawable1, 0, 0);
                }

                // This is a separate if rather than an else-if, so when both settings name the
                // same key, one press toggles both slots.
                if (e.KeyCode == key2)
                {
                    if (drawable2 == 1)
                    {
                        drawable2 = 0;
                    }
                    else if (drawable2 == 0)
                    {
                        drawable2 = 1;
                    }
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION, Game.Player.Character, componentId2, drawable2, 0, 0);
                }
            }
        }

        private void Main_KeyUp(object sender, KeyEventArgs e)
        {
            if (isPressed)
            {
                isPressed = false;
            }
        }
        
        /// <summary>
        /// Returns the trimmed text after '=' on the first line that starts with the setting name
        /// and has exactly one '='. Because this is a prefix match, "Key1" also matches a line such
        /// as "Key10=5". If no line matches, it returns null, which makes int.Parse throw in the
        /// caller.
        /// </summary>
        public static string findSuitField(string iniFilePath, string settingName)
        {
            string[] lines = System.IO.File.ReadAllLines(iniFilePath);
            foreach (var line in lines)
            {
                if (line.StartsWith(settingName))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        return parts[1].Trim();
                    }
                }
            }
            return null;
        }
        private void Main_Tick(object sender, EventArgs e)
        {
            
        }
    }
    
}
