using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lyriclib.Lyrics;

// One timed word of an enhanced LRC line (<mm:ss.xx> before the word).
public sealed class LyricWord
{
    public double Time;
    public string Text = string.Empty;
}

// One timed line. Words stays empty unless the line carries word timing.
public sealed class LyricLine
{
    public double Time;
    public double DisplayEnd;
    public string Text = string.Empty;
    public List<LyricWord> Words = new();

    public bool HasWordTiming => Words.Count > 0;
}

// One parsed .lrc file: its [ti:] and [ar:] tags and its timed lines in time order.
public sealed class LyricDocument
{
    /// <summary>No next line ends the last one, so it stays shown this long.</summary>
    private const double LastLineSeconds = 5.0;

    private static readonly Regex TimeTag = new(@"^(\d+):(\d{1,2}(?:\.\d{1,3})?)$");
    private static readonly Regex WordTag = new(@"<(\d+):(\d{1,2}(?:\.\d{1,3})?)>");

    public string Path = string.Empty;
    public string Title = string.Empty;
    public string Artist = string.Empty;
    public LyricLine[] Lines = Array.Empty<LyricLine>();

    public bool IsEmpty => Lines.Length == 0;

    public static LyricDocument Load(string path)
    {
        // ReadAllText drops a UTF-8 byte order mark when the file has one.
        return Parse(path, File.ReadAllText(path, Encoding.UTF8));
    }

    internal static LyricDocument Parse(string path, string text)
    {
        var document = new LyricDocument { Path = path };
        var lines = new List<LyricLine>();
        foreach (string raw in text.Split('\n'))
        {
            string rest = raw.Trim();
            var times = new List<double>();
            int close;
            while (rest.StartsWith("[", StringComparison.Ordinal) && (close = rest.IndexOf(']')) > 0)
            {
                string tag = rest.Substring(1, close - 1);
                rest = rest.Substring(close + 1).Trim();
                Match time = TimeTag.Match(tag);
                if (time.Success)
                {
                    times.Add(Seconds(time));
                }
                else if (tag.StartsWith("ti:", StringComparison.OrdinalIgnoreCase))
                {
                    document.Title = tag.Substring(3).Trim();
                }
                else if (tag.StartsWith("ar:", StringComparison.OrdinalIgnoreCase))
                {
                    document.Artist = tag.Substring(3).Trim();
                }
            }

            // A line with several time tags is sung at each of them. Its word tags are written for
            // the earliest, and move along to the others.
            foreach (double time in times)
            {
                lines.Add(ParseLine(time, time - times.Min(), rest));
            }
        }

        document.Lines = lines.OrderBy(l => l.Time).ToArray();
        for (int i = 0; i < document.Lines.Length; i++)
        {
            LyricLine line = document.Lines[i];
            // A closing word tag has set the end already; other lines end where the next begins.
            if (line.DisplayEnd <= line.Time)
            {
                line.DisplayEnd = i + 1 < document.Lines.Length ? document.Lines[i + 1].Time : line.Time + LastLineSeconds;
            }
        }
        return document;
    }

    private static LyricLine ParseLine(double time, double shift, string body)
    {
        var line = new LyricLine { Time = time, Text = body };
        MatchCollection tags = WordTag.Matches(body);
        if (tags.Count == 0)
        {
            return line;
        }

        // Text before the first word tag starts with the line.
        double wordTime = time;
        int at = 0;
        foreach (Match tag in tags)
        {
            AddWord(line, wordTime, body.Substring(at, tag.Index - at));
            wordTime = Seconds(tag) + shift;
            at = tag.Index + tag.Length;
        }
        AddWord(line, wordTime, body.Substring(at));
        if (at == body.Length)
        {
            // A tag after the last word marks where the line ends.
            line.DisplayEnd = wordTime;
        }
        line.Text = string.Concat(line.Words.Select(w => w.Text));
        return line;
    }

    private static void AddWord(LyricLine line, double time, string text)
    {
        if (text.Length > 0)
        {
            line.Words.Add(new LyricWord { Time = time, Text = text });
        }
    }

    private static double Seconds(Match tag)
    {
        return int.Parse(tag.Groups[1].Value, CultureInfo.InvariantCulture) * 60
            + double.Parse(tag.Groups[2].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>The last line whose time is at or before time; -1 before the first line.</summary>
    public int IndexAt(double time)
    {
        int index = -1;
        while (index + 1 < Lines.Length && Lines[index + 1].Time <= time)
        {
            index++;
        }
        return index;
    }

    /// <summary>The share, 0 to 1, of the line's span from Time to DisplayEnd that has passed.</summary>
    public double LineProgress(int index, double time)
    {
        if (index < 0 || index >= Lines.Length)
        {
            return 0d;
        }
        LyricLine line = Lines[index];
        double span = line.DisplayEnd - line.Time;
        return span <= 0d ? 1d : Math.Min(1d, Math.Max(0d, (time - line.Time) / span));
    }
}
