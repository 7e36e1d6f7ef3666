using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Marked-up text (Unity rich text: b, i, color, size) wrapped at a width and drawn line by line.
/// A tag left open at the end of a line is closed there and opened again on the next line.
/// </summary>
public class RichTextControl
{
    private static readonly Regex tagRegex = new Regex("^</?(b|i|color|size)(=[^>]*)?>$");
    private static readonly Regex tokenRegex = new Regex("<[^<>]*>|[^<\\s]+|<");

    private List<string> lines = new List<string>();
    private List<float> lineHeights = new List<float>();
    private GUIStyle style;

    public void SetText(string text, GUIStyle textStyle, float width)
    {
        style = textStyle;
        lines.Clear();
        lineHeights.Clear();

        List<string> openTags = new List<string>();
        foreach (string paragraph in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            string line = OpeningTags(openTags);
            bool lineEmpty = true;

            foreach (string word in paragraph.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = line + (lineEmpty ? string.Empty : " ") + word;
                if (!lineEmpty && style.CalcSize(new GUIContent(candidate + ClosingTags(openTags))).x > width)
                {
                    AddLine(line + ClosingTags(openTags));
                    line = OpeningTags(openTags);
                    candidate = line + word;
                }
                line = candidate;
                lineEmpty = false;

                foreach (Match token in tokenRegex.Matches(word))
                {
                    if (!tagRegex.IsMatch(token.Value))
                        continue;
                    if (token.Value[1] == '/')
                    {
                        if (openTags.Count > 0)
                            openTags.RemoveAt(openTags.Count - 1);
                    }
                    else
                        openTags.Add(token.Value);
                }
            }
            AddLine(line + ClosingTags(openTags));
        }
    }

    public float GetHeight()
    {
        float height = 0f;
        foreach (float h in lineHeights)
            height += h;
        return height;
    }

    public void OnGUI(Rect rect)
    {
        float y = rect.y;
        for (int i = 0; i < lines.Count; ++i)
        {
            GUI.Label(new Rect(rect.x, y, rect.width, lineHeights[i]), lines[i], style);
            y += lineHeights[i];
        }
    }

    private void AddLine(string line)
    {
        lines.Add(line);
        // measured with a space so that an empty line keeps the height of a line of text
        lineHeights.Add(style.CalcSize(new GUIContent(line + " ")).y);
    }

    private static string OpeningTags(List<string> openTags)
    {
        return string.Concat(openTags.ToArray());
    }

    private static string ClosingTags(List<string> openTags)
    {
        string closing = string.Empty;
        for (int i = openTags.Count - 1; i >= 0; --i)
            closing += "</" + tagRegex.Match(openTags[i]).Groups[1].Value + ">";
        return closing;
    }
}
