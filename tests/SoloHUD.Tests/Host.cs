using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoloHost
{
    /// <summary>What the sister mod exposes when it is loaded: its banked cart value.</summary>
    public static class CartDimension
    {
        public static float BankedTotalMirror;
    }
}

namespace SoloHUD.Tests
{
    /// <summary>
    /// The plug-in loaded once, as the example loads it, with a config file edited before the start
    /// and the log captured; each test then gets the example's level afresh.
    /// </summary>
    internal static class Host
    {
        public static readonly StringWriter Log = new();
        public static readonly string Root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static readonly string Lang = Path.Combine(AppContext.BaseDirectory, "lang");
        public static readonly string ConfigPath = Path.Combine(Root, "config", Plugin.Guid + ".cfg");
        /// <summary>The config file as the start left it.</summary>
        public static readonly string LoadedConfig;
        public static readonly string LoadedLog;

        static Host()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            if (Directory.Exists(Lang)) Directory.Delete(Lang, true);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[General]\nMonsterListMaxLines = 99\nWriteTranslationList = true\n");
            Console.SetOut(Log);
            ExampleLevel.LoadPlugin(Root);
            LoadedConfig = File.ReadAllText(ConfigPath);
            LoadedLog = Log.ToString();
        }

        /// <summary>A fresh scene with the example's level, every entry at its default.</summary>
        public static ExampleLevel Fresh()
        {
            Engine.Reset();
            foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (f.GetValue(null) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
            SoloHost.CartDimension.BankedTotalMirror = 0f;
            Log.GetStringBuilder().Clear();
            return new ExampleLevel();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame();
        }

        /// <summary>One frame with the key down, then one with it up.</summary>
        public static void Press(ExampleLevel level, Key key)
        {
            level.Keyboard.Press(key);
            Engine.Frame();
            level.Keyboard.Release(key);
            Engine.Frame();
        }

        public static int Count(string logLine) => Regex.Matches(Log.ToString(), Regex.Escape(logLine)).Count;

        public static GameObject Overlay =>
            HUDCanvas.instance.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "SoloHUD_Root")?.gameObject;

        public static T Part<T>(string name) where T : Component =>
            Overlay.GetComponentsInChildren<T>(true).First(c => c.name == name);

        /// <summary>The shown text of an overlay part without its rich-text tags; null when hidden.</summary>
        public static string Text(string name)
        {
            TextMeshProUGUI t = Part<TextMeshProUGUI>(name);
            return t.gameObject.activeInHierarchy ? Regex.Replace(t.text, "<[^>]*>", "") : null;
        }

        /// <summary>Each shown dot as "x,y r,g,b", centre dot included.</summary>
        public static string[] Dots() => Overlay.GetComponentsInChildren<RawImage>()
            .Where(i => i.name is "Dot" or "You" && i.enabled)
            .Select(i => $"{(int)MathF.Round(i.rectTransform.anchoredPosition.x)},{(int)MathF.Round(i.rectTransform.anchoredPosition.y)} " +
                         $"{i.color.r:0.##},{i.color.g:0.##},{i.color.b:0.##}")
            .ToArray();
    }
}
