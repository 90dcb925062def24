using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SoloShared;

/// <summary>
/// Translations for every line a mod shows. The language is named in lang/language.txt beside the
/// plug-in's DLL, and its lines come from lang/&lt;name&gt;.txt, one <c>English line=Translated line</c>
/// a line. No language, or a missing file, shows the lines as written.
/// </summary>
public static class Loc
{
    private static string _modName;
    private static string _langDir;
    private static Action<string> _info;
    private static Action<string> _warn;
    private static bool _dumpEnglish;
    private static readonly Dictionary<string, string> _lines = new();
    /// <summary>Every English line already in lang/_english.txt or waiting to be written there.</summary>
    private static readonly HashSet<string> _dumped = new();
    private static readonly List<string> _pending = new();
    /// <summary>The picked language and its file's write time, as last loaded.</summary>
    private static string _loaded;
    private static float _nextTick;

    private static string DumpPath => Path.Combine(_langDir, "_english.txt");

    public static void Init(string modName, string pluginPath, Action<string> info, Action<string> warn, bool dumpEnglish)
    {
        _modName = modName;
        _langDir = Path.Combine(Path.GetDirectoryName(pluginPath) ?? ".", "lang");
        _info = info;
        _warn = warn;
        _dumpEnglish = dumpEnglish;
        _dumped.Clear();
        _pending.Clear();
        _nextTick = 0f;
        if (dumpEnglish && File.Exists(DumpPath))
            foreach (string line in File.ReadAllLines(DumpPath))
                if (Split(line, out string english, out _)) _dumped.Add(english);
        Load();
    }

    /// <summary>The translated line, or <paramref name="english"/> when the language has none.</summary>
    public static string T(string english)
    {
        if (english == null) return null;
        if (_dumpEnglish && _dumped.Add(english)) _pending.Add(english);
        return _lines.TryGetValue(english, out string translated) ? translated : english;
    }

    public static string F(string english, params object[] args) => string.Format(T(english), args);

    /// <summary>
    /// At most once a second: writes the English lines gathered since the last write, and reloads
    /// the language when lang/language.txt or the picked file changed.
    /// </summary>
    public static void Tick(float now)
    {
        if (_langDir == null || now < _nextTick) return;
        _nextTick = now + 1f;
        if (_pending.Count > 0)
        {
            Directory.CreateDirectory(_langDir);
            File.AppendAllLines(DumpPath, _pending.Select(l => l + "=" + l));
            _pending.Clear();
        }
        if (Picked(Language()) != _loaded) Load();
    }

    private static string Language()
    {
        string pick = Path.Combine(_langDir, "language.txt");
        return File.Exists(pick) ? File.ReadAllText(pick).Trim() : "";
    }

    private static string Picked(string language) =>
        language + "|" + File.GetLastWriteTimeUtc(Path.Combine(_langDir, language + ".txt")).Ticks;

    private static void Load()
    {
        _lines.Clear();
        string language = Language();
        _loaded = Picked(language);
        if (language.Length == 0) return;
        string file = Path.Combine(_langDir, language + ".txt");
        if (!File.Exists(file))
        {
            _warn?.Invoke($"[{_modName}] Language file lang/{language}.txt not found; showing English.");
            return;
        }
        foreach (string line in File.ReadAllLines(file))
            if (line.Trim().Length > 0 && !line.StartsWith("#") && Split(line, out string english, out string translated))
                _lines[english] = translated;
        _info?.Invoke($"[{_modName}] Loaded {_lines.Count} {language} line(s).");
    }

    /// <summary>Split at the first '=', nothing trimmed.</summary>
    private static bool Split(string line, out string english, out string translated)
    {
        int eq = line.IndexOf('=');
        english = eq > 0 ? line.Substring(0, eq) : null;
        translated = eq > 0 ? line.Substring(eq + 1) : null;
        return eq > 0;
    }
}
