// Stand-in for desktop PowerPoint, the Windows host that the program reaches through COM. It is
// not PowerPoint: it reads the state of a running PowerPoint from the JSON file that the
// environment variable POWERPOINT_STAND_IN names, and holds only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Xml;

/// <summary>
/// Found before System.Runtime.InteropServices.Marshal, so the program's COM call lands here.
/// </summary>
static class Marshal
{
    public static object GetActiveObject(string progId)
    {
        var path = Environment.GetEnvironmentVariable("POWERPOINT_STAND_IN");
        // MK_E_UNAVAILABLE is what COM answers when no such program is running.
        if (progId != "PowerPoint.Application" || string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new COMException("Operation unavailable", unchecked((int)0x800401E3));
        var reader = new DataContractJsonSerializer(typeof(Application), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        using (var stream = File.OpenRead(path))
            return reader.ReadObject(stream);
    }
}

public class Application
{
    public OneBasedList<Presentation> Presentations { get; set; }
    public List<Window> SlideShowWindows { get; set; }
    public Window ActiveWindow { get; set; }
}

public class Presentation
{
    public string Name { get; set; }
    public string FullName { get; set; }
    public OneBasedList<Window> Windows { get; set; }
    public CustomXMLParts CustomXMLParts { get; set; }
}

/// <summary>
/// A document or slide show window; its Presentation need only hold the deck's FullName.
/// </summary>
public class Window
{
    public Presentation Presentation { get; set; }
    public View View { get; set; }
}

public class View
{
    public Slide Slide { get; set; }
}

public class Slide
{
    public int SlideIndex { get; set; }
    public Tags Tags { get; set; }
}

public class CustomXMLPart
{
    public string XML { get; set; }
}

/// <summary>
/// PowerPoint's collections count from 1.
/// </summary>
public class OneBasedList<T> : List<T>
{
    public new T this[int index] => base[index - 1];
}

/// <summary>
/// PowerPoint answers "" for a tag the slide does not have.
/// </summary>
public class Tags : Dictionary<string, string>
{
    public new string this[string name] => TryGetValue(name, out var value) ? value : "";
}

public class CustomXMLParts : List<CustomXMLPart>
{
    public CustomXMLParts SelectByNamespace(string namespaceUri)
    {
        var selected = new CustomXMLParts();
        foreach (var part in this)
        {
            var document = new XmlDocument { XmlResolver = null };
            document.LoadXml(part.XML);
            if (document.DocumentElement.NamespaceURI == namespaceUri) selected.Add(part);
        }
        return selected;
    }
}
