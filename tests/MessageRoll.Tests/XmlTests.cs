/*
 * Round-trips each feed's settings section through XML. The test sets static values, writes them
 * under a Settings root, overwrites them with different values, reads them back with one shared
 * reader and compares. A last case checks that an empty Cookpad section leaves the following
 * Furunavi section readable.
 */
using System.Text;
using System.Xml;

namespace MessageRoll.Tests;

/// <summary>
/// Each feed's settings section written as Settings.SaveSetting does, then read back.
/// </summary>
public class XmlTests
{
    /// <summary>
    /// The using block disposes the writer, which flushes it before the builder is read.
    /// </summary>
    private static string Write(Action<XmlWriter> write)
    {
        var sb = new StringBuilder();
        using (var writer = XmlWriter.Create(sb))
        {
            writer.WriteStartElement("Settings");
            write(writer);
            writer.WriteEndElement();
        }
        return sb.ToString();
    }

    // One reader through the whole file, as Settings.GetSettings hands each section on
    private static void Read(string xml, params (string name, Action<XmlReader> read)[] sections)
    {
        // Every start element whose name matches a section is handed to that section's reader.
        using var reader = XmlReader.Create(new StringReader(xml));
        while (reader.Read())
        {
            foreach (var (name, read) in sections)
            {
                // The reader is shared, so a section that reads past its own end would skip the
                // start of the next one.
                if (XmlNodeType.Element == reader.NodeType && name == reader.Name) read(reader);
            }
        }
    }

    [Fact]
    public void ExchangeMediaAndTwitter_RoundTrip()
    {
        (Exchange.Money, Exchange.Inverse, Exchange.ExchChart, Exchange.ExchangeName) = (2.5, true, "", "USD");
        (Media.Media1, Media.MediaMute, Media.MediaName, Media.Snapshot) = (@"C:\v\*.mp4", 30, false, true);
        (Twitter.WordMode, Twitter.KeyWord) = (false, "天気");
        // The list is cleared first so that only the two words are written.
        Twitter.WordList.Clear();
        Twitter.WordList.AddRange(["天気", "ニュース"]);
        string xml = Write(w => { Exchange.WriteXml(w); Media.WriteXml(w); Twitter.WriteXml(w); });

        (Exchange.Money, Exchange.Inverse, Exchange.ExchChart, Exchange.ExchangeName) = (1, false, "5m", "JPY");
        (Media.Media1, Media.MediaMute, Media.MediaName, Media.Snapshot) = ("", -1, true, false);
        (Twitter.WordMode, Twitter.KeyWord) = (true, "x");
        // Emptied so that only ReadXml can refill it.
        Twitter.WordList.Clear();
        Read(xml, ("Exchange", Exchange.ReadXml), ("Media", Media.ReadXml), ("Twitter", Twitter.ReadXml));

        Assert.Equal((2.5, true, "", "USD"), (Exchange.Money, Exchange.Inverse, Exchange.ExchChart, Exchange.ExchangeName));
        Assert.Equal((@"C:\v\*.mp4", 30, false, true), (Media.Media1, Media.MediaMute, Media.MediaName, Media.Snapshot));
        Assert.Equal((false, "天気"), (Twitter.WordMode, Twitter.KeyWord));
        Assert.Equal(["天気", "ニュース"], Twitter.WordList);
    }

    [Fact]
    public void SelectionLists_RoundTrip()
    {
        Rurubu.Title = "グルメ";
        Rurubu.s_vSelect.Clear();
        Rurubu.s_vSelect.Add(new Rurubu.Category { Title = "ラーメン", URL = "https://r/1" });
        Tabelog.TabelogType = 5;
        Tabelog.Select.Clear();
        Tabelog.Select.Add(new Tabelog.Local { szCode = "tokyo", szCity = "" });
        Tabelog.Select.Add(new Tabelog.Local { szCode = "osaka", szCity = "A2701/" });
        Cookpad.s_vSelect.Clear();
        Cookpad.s_vSelect.AddRange(["卵", "豆腐"]);
        Furunavi.s_vSelect.Clear();
        Furunavi.s_vSelect.Add(new Furunavi.Category { Title = "肉", URL = "/c3" });
        string xml = Write(w => { Rurubu.WriteXml(w); Tabelog.WriteXml(w); Cookpad.WriteXml(w); Furunavi.WriteXml(w); });

        Rurubu.Title = "";
        Rurubu.s_vSelect.Clear();
        Tabelog.TabelogType = -1;
        // A leftover entry checks that reading replaces the list instead of appending to it.
        Cookpad.s_vSelect.Add("残り");
        Read(xml, ("Rurubu", Rurubu.ReadXml), ("Tabelog", Tabelog.ReadXml), ("Cookpad", Cookpad.ReadXml), ("Furunavi", Furunavi.ReadXml));

        Assert.Equal("グルメ", Rurubu.Title);
        Assert.Equal(("ラーメン", "https://r/1"), (Rurubu.s_vSelect.Single().Title, Rurubu.s_vSelect.Single().URL));
        Assert.Equal(5, Tabelog.TabelogType);
        // No was never set before writing, so the 0 and 1 come from ReadXml numbering the entries
        // in order.
        Assert.Equal([("tokyo", "", 0), ("osaka", "A2701/", 1)], Tabelog.Select.Select(l => (l.szCode, l.szCity, l.no)));
        Assert.Equal(["卵", "豆腐"], Cookpad.s_vSelect);
        Assert.Equal(("肉", "/c3"), (Furunavi.s_vSelect.Single().Title, Furunavi.s_vSelect.Single().URL));

        // No food chosen: the empty section must not swallow the one after it
        Cookpad.s_vSelect.Clear();
        xml = Write(w => { Cookpad.WriteXml(w); Furunavi.WriteXml(w); });
        // Restocked so that reading the empty section must clear it again.
        Cookpad.s_vSelect.Add("残り");
        Furunavi.s_vSelect.Clear();
        Read(xml, ("Cookpad", Cookpad.ReadXml), ("Furunavi", Furunavi.ReadXml));
        Assert.Empty(Cookpad.s_vSelect);
        // Furunavi still reads its category after the empty Cookpad section.
        Assert.Equal("肉", Furunavi.s_vSelect.Single().Title);
    }
}
