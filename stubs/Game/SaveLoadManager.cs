// Stand-in for the game: saving and loading a game to a text file (the game's own state, then the
// mods' GameState.modData).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// The file holds `key=value` lines (both escaped): "[game]" then day, time and the boat's
// position, then "[modData]" with one line per GameState.modData entry.
public class SaveLoadManager : MonoBehaviour
{
    // The save being written or read.
    private Dictionary<string, string> gameLines;
    private Dictionary<string, string> modLines;

    public void SaveGame(string path)
    {
        gameLines = new Dictionary<string, string>();
        modLines = new Dictionary<string, string>();
        gameLines["day"] = GameState.day.ToString(CultureInfo.InvariantCulture);
        if (Sun.sun != null)
        {
            gameLines["time"] = Sun.sun.globalTime.ToString("R", CultureInfo.InvariantCulture);
        }
        if (GameState.currentBoat != null)
        {
            Vector3 p = GameState.currentBoat.position;
            gameLines["boat"] = string.Join(",", Number(p.x), Number(p.y), Number(p.z));
        }
        SaveModData();
        StringBuilder text = new StringBuilder("[game]\n");
        Append(text, gameLines);
        text.Append("[modData]\n");
        Append(text, modLines);
        File.WriteAllText(path, text.ToString());
    }

    public void LoadGame(string path)
    {
        gameLines = new Dictionary<string, string>();
        modLines = new Dictionary<string, string>();
        Dictionary<string, string> section = gameLines;
        foreach (string line in File.ReadAllLines(path))
        {
            if (line == "[game]" || line == "[modData]")
            {
                section = line == "[game]" ? gameLines : modLines;
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals > 0)
            {
                section[Unescape(line.Substring(0, equals))] = Unescape(line.Substring(equals + 1));
            }
        }
        if (gameLines.TryGetValue("day", out string day))
        {
            GameState.day = int.Parse(day, CultureInfo.InvariantCulture);
        }
        if (gameLines.TryGetValue("time", out string time) && Sun.sun != null)
        {
            Sun.sun.globalTime = float.Parse(time, CultureInfo.InvariantCulture);
        }
        if (gameLines.TryGetValue("boat", out string boat) && GameState.currentBoat != null)
        {
            string[] p = boat.Split(',');
            GameState.currentBoat.position = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture),
                float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
        }
        LoadModData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveModData()
    {
        if (GameState.modData == null)
        {
            return;
        }
        foreach (KeyValuePair<string, string> entry in GameState.modData)
        {
            modLines[entry.Key] = entry.Value ?? "";
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadModData()
    {
        GameState.modData = new Dictionary<string, string>(modLines);
    }

    private static string Number(float value)
    {
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    private static void Append(StringBuilder text, Dictionary<string, string> lines)
    {
        foreach (KeyValuePair<string, string> line in lines)
        {
            text.Append(Escape(line.Key)).Append('=').Append(Escape(line.Value)).Append('\n');
        }
    }

    // A backslash, a line break or an '=' never reaches the file as itself.
    private static string Escape(string text)
    {
        return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("=", "\\e");
    }

    private static string Unescape(string text)
    {
        StringBuilder plain = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '\\' || i + 1 == text.Length)
            {
                plain.Append(c);
                continue;
            }
            char code = text[++i];
            plain.Append(code == 'n' ? '\n' : code == 'r' ? '\r' : code == 'e' ? '=' : code);
        }
        return plain.ToString();
    }
}
