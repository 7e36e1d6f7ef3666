using System.Collections.Generic;

// Names made of one word from each segment, each name given out once until it is released.
public class CompositeNameGenerator
{
    private string[][] segments;
    private HashSet<string> names = new HashSet<string>();

    public static CompositeNameGenerator Create(string[][] segments)
    {
        return new CompositeNameGenerator { segments = segments };
    }

    public string GenerateName()
    {
        for (int i = 0; ; i++)
        {
            string name = NameAt(i);
            if (names.Add(name))
                return name;
        }
    }

    public void ReleaseName(string name)
    {
        names.Remove(name);
    }

    public void ReleaseAll()
    {
        names.Clear();
    }

    private string NameAt(int index)
    {
        string name = null;
        foreach (string[] segment in segments)
        {
            string word = segment[index % segment.Length];
            name = name == null ? word : name + " " + word;
            index /= segment.Length;
        }
        return index > 0 ? name + " " + (index + 1) : name;
    }
}
