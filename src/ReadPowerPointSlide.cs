/*
 * Reads quiz question data stored in the tags of a slide in a running PowerPoint instance and
 * prints it, together with its linked image assets, as one JSON line on standard output. With
 * "--list" it prints each open presentation's hashed path and name. With "--read" and such a hash
 * it selects that presentation. With no arguments it requires exactly one open presentation. The
 * slide's tag chunks are joined as hex and decoded to UTF-8 JSON, then its media ids are resolved
 * against the deck's custom XML parts. Failures inside the try are printed as a JSON object with
 * an Error message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

class ReadPowerPointSlide
{
    [STAThread]
    static void Main(string[] args)
    {
        // Passing false omits the byte-order mark, so the output begins directly with the JSON
        // text.
        Console.OutputEncoding = new UTF8Encoding(false);
        // 6 MiB leaves room for up to 5 MiB of asset text from LinkedAssets plus the question
        // itself.
        var json = new JavaScriptSerializer { MaxJsonLength = 6 * 1024 * 1024 };
        try
        {
            // This attaches only to an already running PowerPoint. If none is running, the
            // exception falls to the general catch.
            dynamic app = Marshal.GetActiveObject("PowerPoint.Application");
            if (args.Length == 1 && args[0] == "--list")
            {
                var decks = new List<object>();
                foreach (dynamic opened in app.Presentations)
                {
                    decks.Add(new
                    {
                        ProgId = DeckId(opened),
                        Name = opened.Name
                    });
                }
                Console.WriteLine(json.Serialize(new { Decks = decks }));
                return;
            }

            dynamic deck = null;
            // The second argument must equal a hash produced by DeckId, as printed by "--list".
            if (args.Length == 2 && args[0] == "--read")
            {
                foreach (dynamic opened in app.Presentations)
                    if (DeckId(opened) == args[1]) { deck = opened; break; }
                if (deck == null) throw new ArgumentException("That presentation is no longer open. Choose a presentation again.");
            }
            else if (args.Length != 0 || (int)app.Presentations.Count != 1)
            {
                // This covers any other argument shape, and also no arguments when the open
                // presentation count is not exactly one.
                throw new ArgumentException("Choose a PowerPoint presentation.");
            }
            else
            {
                // PowerPoint collections are 1-based.
                deck = app.Presentations[1];
            }
            string selectedId = DeckId(deck);
            dynamic slide = null;
            // A running slide show of the selected deck takes priority over editing windows.
            foreach (dynamic slideWindow in app.SlideShowWindows)
                if (DeckId(slideWindow.Presentation) == selectedId) { slide = slideWindow.View.Slide; break; }
            if (slide == null)
            {
                if ((int)deck.Windows.Count == 0) throw new ArgumentException("Open or start the selected presentation in PowerPoint.");
                dynamic activeWindow = app.ActiveWindow;
                // The active window is used only if it shows the selected deck. Otherwise the
                // deck's first window is used.
                slide = activeWindow != null && DeckId(activeWindow.Presentation) == selectedId
                    ? activeWindow.View.Slide
                    : deck.Windows[1].View.Slide;
            }
            dynamic tags = slide.Tags;

            int parts;
            // The part count must lie in 1..200. With chunks of at most 1500 characters, that caps
            // the hex at 300000 characters, or 150000 bytes.
            if (!int.TryParse((string)tags["IBNI_PHONE_PARTS"], out parts) || parts < 1 || parts > 200)
                throw new ArgumentException("Select a slide authored with the iBNi Quiz add-in.");
            var encoded = new StringBuilder();
            for (int i = 0; i < parts; i++)
            {
                string chunk = tags["IBNI_PHONE_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)];
                // Even-length chunks keep the total even, so every byte gets two hex digits.
                if (chunk.Length == 0 || chunk.Length > 1500 || chunk.Length % 2 != 0)
                    throw new ArgumentException("The quiz slide metadata is incomplete.");
                encoded.Append(chunk);
            }
            byte[] bytes = new byte[encoded.Length / 2];
            string hex = encoded.ToString();
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            // The strict decoder throws on invalid UTF-8 instead of substituting characters. The
            // JSON root must be an object.
            var question = json.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)) as Dictionary<string, object>;
            if (question == null) throw new ArgumentException("The slide does not have valid question data.");
            dynamic assets = LinkedAssets(deck, question, json);

            Console.WriteLine(json.Serialize(new { SlideIndex = (int)slide.SlideIndex, Question = question, Assets = assets }));
        }
        catch (ArgumentException exception)
        {
            Console.WriteLine(json.Serialize(new { Error = exception.Message }));
        }
        catch
        {
            Console.WriteLine(json.Serialize(new { Error = "Open desktop PowerPoint and select an iBNi Quiz slide." }));
        }
    }

    /// <summary>
    /// Hashes the upper-cased full path with SHA-256 into 64 lowercase hex characters, so paths
    /// differing only in letter case share an id.
    /// </summary>
    private static string DeckId(dynamic deck)
    {
        string path = deck.FullName;
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Replace("-", "").ToLowerInvariant();
    }

    private static List<object> LinkedAssets(dynamic deck, Dictionary<string, object> question, JavaScriptSerializer json)
    {
        object value;
        var assets = new List<object>();
        // If the question has no "media" list, no assets are returned.
        if (!question.TryGetValue("media", out value) || !(value is System.Collections.IEnumerable)) return assets;
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (object item in (System.Collections.IEnumerable)value)
        {
            var media = item as Dictionary<string, object>;
            // Only string ids count, and duplicates collapse into one entry.
            if (media != null && media.TryGetValue("id", out value) && value is string) wanted.Add((string)value);
        }
        if (wanted.Count == 0) return assets;

        dynamic parts = deck.CustomXMLParts.SelectByNamespace("urn:ibni:lesson-assets:v1");
        // More than 100 matching parts is rejected before any XML is parsed.
        if ((int)parts.Count > 100) throw new ArgumentException("This presentation has too many embedded quiz images.");
        int total = 0;
        // DTDs are prohibited and there is no resolver, so no external entities are loaded.
        var safeSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        foreach (dynamic part in parts)
        {
            string xml = part.XML;
            if (xml.Length > 360000) throw new ArgumentException("An embedded image exceeds the size limit.");
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new System.IO.StringReader(xml), safeSettings)) document.Load(reader);
            string id = document.DocumentElement.GetAttribute("id");
            // Remove both skips parts that are not referenced and ensures only the first part per
            // id is used.
            if (!wanted.Remove(id)) continue;
            string data = document.DocumentElement.InnerText;
            total += data.Length;
            // The limit is 5242880 characters summed across matched parts.
            if (total > 5 * 1024 * 1024) throw new ArgumentException("The slide images exceed the classroom import limit.");
            // Each part's inner text is itself parsed as JSON.
            assets.Add(json.DeserializeObject(data));
        }
        // If any referenced id has no matching part, the whole read fails.
        if (wanted.Count > 0) throw new ArgumentException("A quiz image is missing from the PowerPoint deck.");
        return assets;
    }
}
