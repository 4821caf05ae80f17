// Typed commands for the keyboard, the mouse and the HUD printout.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace StandInGame
{
    internal static class InputCommands
    {
        private static KeyCode ParseKey(string[] args)
        {
            if (!Enum.TryParse(Commands.Arg(args, 0), true, out KeyCode key))
            {
                throw new Commands.UsageException();
            }

            return key;
        }

        [Command("key", "<KeyCode>", "presses a key (or Mouse0-Mouse6) for one frame")]
        private static void Key(GameHost host, string[] args)
        {
            KeyCode key = ParseKey(args);
            // Unity's Input can only be read, so SetKey has no counterpart there. Here the key is
            // set down for one frame and up for the next, so a script reading it sees one press
            // and then one release.
            Input.SetKey(key, true);
            host.Frame();
            Input.SetKey(key, false);
            host.Frame();
        }

        [Command("hold", "<KeyCode>", "holds a key down until release")]
        private static void Hold(GameHost host, string[] args)
        {
            Input.SetKey(ParseKey(args), true);
            host.Frame();
        }

        [Command("release", "<KeyCode>", "lets a held key go")]
        private static void Release(GameHost host, string[] args)
        {
            Input.SetKey(ParseKey(args), false);
            host.Frame();
        }

        [Command("mouse", "<x> <y>", "moves the mouse pointer to a screen position")]
        private static void Mouse(GameHost host, string[] args)
        {
            // Unity's Input.mousePosition is read-only, and MoveMouse has no counterpart there.
            Input.MoveMouse(Commands.ParseFloat(args, 0), Commands.ParseFloat(args, 1));
            host.Frame();
        }

        [Command("hud", "", "prints the HUD: its active elements with their texts, icon sprites (greyed when dimmed) and bars")]
        private static void Hud(GameHost host, string[] args)
        {
            if (global::Hud.instance == null)
            {
                Console.WriteLine("No HUD.");
                return;
            }

            foreach (Transform child in Enumerable.Range(0, global::Hud.instance.transform.childCount).Select(global::Hud.instance.transform.GetChild))
            {
                PrintTree(child, 0);
            }
        }

        private static void PrintTree(Transform node, int depth)
        {
            if (!node.gameObject.activeInHierarchy)
            {
                return;
            }

            string line = new string(' ', depth * 2) + node.name;
            if (node is RectTransform rect && depth == 0)
            {
                line += " at (" + rect.anchoredPosition.x.ToString("0", CultureInfo.InvariantCulture) + ", " + rect.anchoredPosition.y.ToString("0", CultureInfo.InvariantCulture) + ")";
            }

            Text text = node.GetComponent<Text>();
            if (text != null && !string.IsNullOrEmpty(text.text))
            {
                line += ": \"" + text.text.Replace("\n", "\\n") + "\"";
            }

            Image image = node.GetComponent<Image>();
            if (image != null && image.sprite != null && image.sprite.texture != null && !string.IsNullOrEmpty(image.sprite.texture.name))
            {
                Color color = image.color;
                line += " [sprite " + image.sprite.texture.name + (color.r < 1f && color.g < 1f && color.b < 1f ? ", greyed" : string.Empty) + "]";
            }

            if (image != null && image.type == Image.Type.Filled)
            {
                line += " [fill " + image.fillAmount.ToString("0.00", CultureInfo.InvariantCulture) + "]";
            }

            Console.WriteLine(line);
            for (int i = 0; i < node.childCount; i++)
            {
                PrintTree(node.GetChild(i), depth + 1);
            }
        }
    }
}
