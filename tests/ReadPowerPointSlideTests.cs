/*
 * Each test writes a PowerPoint state as JSON to a temporary file, runs ReadPowerPointSlide.exe
 * under mono with that file named in its environment, and compares the one JSON line the program
 * prints. Window and Deck build the state from backtick-quoted fragments, and Run turns those into
 * real quotes before writing. Error builds the expected output of a failure.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built program as its callers do, against a PowerPoint state that each test writes.
/// In the state, ` stands for a JSON quote.
/// </summary>
public class ReadPowerPointSlideTests
{
    // {"text":"2+2?","media":[{"id":"img"}]} as hex, split over two tags.
    const string Quiz = "`IBNI_PHONE_PARTS`:`2`,`IBNI_PHONE_0`:`7b2274657874223a22322b323f222c226d656469`,`IBNI_PHONE_1`:`61223a5b7b226964223a22696d67227d5d7d`";
    /// <summary>
    /// The root element sits in the asset namespace and its id matches the quiz's media id, so its
    /// text body is expected back as an asset.
    /// </summary>
    const string Part = "{`XML`:`<a xmlns='urn:ibni:lesson-assets:v1' id='img'>{\\`src\\`:\\`4.png\\`}</a>`}";
    /// <summary>
    /// This is the ProgId expected for the deck whose FullName is C:/Quiz.pptx: --list prints it
    /// and --read takes it to choose the deck.
    /// </summary>
    const string QuizId = "468a9c68e629e971784d7bdf21ba31813bcce6b0d54cac7ab4055ee20f062c18";

    /// <summary>
    /// Every window points at C:/Quiz.pptx, whichever deck holds it, and only that FullName is
    /// filled in.
    /// </summary>
    static string Window(int index, string tags) =>
        "{`Presentation`:{`FullName`:`C:/Quiz.pptx`},`View`:{`Slide`:{`SlideIndex`:" + index + ",`Tags`:{" + tags + "}}}}";

    static string Deck(string name, string window, string parts = "") =>
        "{`Name`:`" + name + "`,`FullName`:`C:/" + name + "`,`Windows`:[" + window + "],`CustomXMLParts`:[" + parts + "]}";

    static string Error(string message) => "{\"Error\":\"" + message + "\"}";

    static string Run(string decks, string slideShows = "", params string[] args)
    {
        var state = Path.GetTempFileName();
        // Every backtick becomes a quote, including the escaped ones inside XML strings, so \`
        // turns into \" and still decodes to a quote.
        File.WriteAllText(state, ("{`Presentations`:[" + decks + "],`SlideShowWindows`:[" + slideShows + "]}").Replace('`', '"'));
        var start = new ProcessStartInfo("mono", "ReadPowerPointSlide.exe " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory
        };
        // A null decks leaves the variable empty, so GetActiveObject throws as if PowerPoint were
        // not running.
        start.EnvironmentVariables["POWERPOINT_STAND_IN"] = decks == null ? "" : state;
        using (var process = Process.Start(start))
        {
            // The output is read to its end before WaitForExit, so a full pipe cannot stall the
            // child process.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            File.Delete(state);
            return output;
        }
    }

    [Fact]
    public void ListGivesEachDeckTheHashOfItsPath()
    {
        Assert.Equal("{\"Decks\":[{\"ProgId\":\"" + QuizId + "\",\"Name\":\"Quiz.pptx\"},{\"ProgId\":\"1f914ed3f82f0fb91b2a3b087e531b98f61b7a9cf8e7d0227f7d897411373d36\",\"Name\":\"Notes.pptx\"}]}",
            Run(Deck("Quiz.pptx", "") + "," + Deck("Notes.pptx", ""), "", "--list"));
    }

    [Fact]
    public void ReadTakesTheSlideShowSlideAndTheImageInTheAssetNamespace()
    {
        var otherNamespace = "{`XML`:`<a xmlns='urn:other' id='img'>{\\`src\\`:\\`other.png\\`}</a>`}";
        // Slide 3 of the slide show window is read instead of slide 1 of the deck's own window,
        // and the part in urn:other is left out despite its matching id.
        Assert.Equal("{\"SlideIndex\":3,\"Question\":{\"text\":\"2+2?\",\"media\":[{\"id\":\"img\"}]},\"Assets\":[{\"src\":\"4.png\"}]}",
            Run(Deck("Quiz.pptx", Window(1, ""), otherNamespace + "," + Part), Window(3, Quiz), "--read", QuizId));
    }

    [Fact]
    public void NoArgumentReadsTheWindowOfTheOnlyDeck()
    {
        // With only one deck open and no arguments, that deck's window slide is read.
        Assert.StartsWith("{\"SlideIndex\":4,\"Question\":{\"text\":\"2+2?\"", Run(Deck("Quiz.pptx", Window(4, Quiz), Part)));
    }

    [Fact]
    public void EachFailurePrintsItsOwnError()
    {
        var two = Deck("Quiz.pptx", "") + "," + Deck("Notes.pptx", "");
        Assert.Equal(Error("Choose a PowerPoint presentation."), Run(two));
        // An id that matches no open deck is reported as a closed presentation.
        Assert.Equal(Error("That presentation is no longer open. Choose a presentation again."), Run(two, "", "--read", "00"));
        Assert.Equal(Error("Select a slide authored with the iBNi Quiz add-in."), Run(Deck("Quiz.pptx", Window(1, ""))));
        Assert.Equal(Error("The quiz slide metadata is incomplete."), Run(Deck("Quiz.pptx", Window(1, "`IBNI_PHONE_PARTS`:`1`,`IBNI_PHONE_0`:`7b2`"))));
        // The tags ask for media img, but the deck has no custom XML parts.
        Assert.Equal(Error("A quiz image is missing from the PowerPoint deck."), Run(Deck("Quiz.pptx", Window(1, Quiz))));
        Assert.Equal(Error("Open desktop PowerPoint and select an iBNi Quiz slide."), Run(null));
    }
}
