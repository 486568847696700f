using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// Proves de xdisc tal com l'engega un usuari: `dotnet xdisc.dll ...`, amb la
// unitat D en un .cue (dues pistes d'àudio i una de dades) i la I en un .iso,
// imatges escrites en una carpeta temporal.
public class ProvesXDisc : IDisposable {
    /// <summary>
    /// Bytes per raw CD sector; track and image sizes are counted in these.
    /// </summary>
    const int RAW = 2352;
    string dir = Directory.CreateTempSubdirectory("xdisc").FullName;
    byte[] pista1 = Bytes(10 * RAW, 7), pista2 = Bytes(5 * RAW, 3), iso = Bytes(8 * 2048, 11);

    /// <summary>
    /// Holds one run's exit code, its standard output as bytes, and its standard error as text.
    /// </summary>
    class Sortida { public int codi; public byte[] dades; public string err; }

    public ProvesXDisc() {
        using (FileStream f = File.Create(Path.Combine(dir, "disc.bin"))) {
            f.Write(pista1); f.Write(pista2);
            // Grows the file to 15 + 11400 + 30 = 11445 sectors: the two written tracks, the gap,
            // and 30 sectors for track 3.
            f.SetLength((15 + 11400 + 30) * (long)RAW);    // queda esparsa
        }
        // la pista 3, de dades, comença 11400 sectors després de la 2
        File.WriteAllBytes(Path.Combine(dir, "disc.cue"), Encoding.Latin1.GetBytes(
            "TITLE \"Àlbum\"\nPERFORMER \"Grup\"\nFILE \"disc.bin\" BINARY\n"
            + "  TRACK 01 AUDIO\n    TITLE \"Una\"\n    PERFORMER \"Artista\"\n    INDEX 01 00:00:00\n"
            + "  TRACK 02 AUDIO\n    TITLE \"Cançó\"\n    PERFORMER \"Altre\"\n    INDEX 01 00:00:10\n"
            + "  TRACK 03 MODE1/2352\n    INDEX 01 02:32:15\n"));
        File.WriteAllBytes(Path.Combine(dir, "dades.iso"), iso);
    }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Byte i is i*k+1 truncated to 8 bits; for example, k=7 and i=40 give 281, stored as 25.
    /// </summary>
    static byte[] Bytes(int n, int k) {
        byte[] b = new byte[n];
        for (int i = 0; i < n; i++) b[i] = (byte)(i * k + 1);
        return b;
    }

    Sortida Xdisc(params string[] a) {
        ProcessStartInfo si = new ProcessStartInfo("dotnet");
        si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "xdisc.dll"));
        foreach (string x in a) si.ArgumentList.Add(x);
        si.Environment["UNITAT_D"] = Path.Combine(dir, "disc.cue");
        si.Environment["UNITAT_I"] = Path.Combine(dir, "dades.iso");
        si.Environment.Remove("UNITAT_Q");
        si.RedirectStandardOutput = true; si.RedirectStandardError = true;
        using (Process p = Process.Start(si)) {
            // Standard error is drained asynchronously while standard output is copied, so neither
            // pipe can fill and stall the child before WaitForExit.
            Task<string> err = p.StandardError.ReadToEndAsync();
            MemoryStream m = new MemoryStream();
            // Copied as bytes, not read as text, because rip writes binary WAV data.
            p.StandardOutput.BaseStream.CopyTo(m);
            p.WaitForExit();
            return new Sortida { codi = p.ExitCode, dades = m.ToArray(), err = err.Result };
        }
    }

    [Fact]
    public void TocDonaLesPistesIElCdText() {
        Sortida s = Xdisc("toc", "D");
        Assert.Equal(0, s.codi);
        JsonElement j = JsonDocument.Parse(s.dades).RootElement;
        Assert.Equal(8, j.GetProperty("perfil").GetInt32());
        Assert.Equal(11445, j.GetProperty("leadout").GetInt32());
        // la pista 2 perd els 11400 sectors de la separació abans de la de dades
        int[,] esperat = { { 1, 1, 0, 10 }, { 2, 1, 10, 5 }, { 3, 0, 11415, 30 } };
        // Track 3 at 02:32:15 is 2*4500 + 32*75 + 15 = 11415 frames, at 75 per second; its 30
        // sectors end at the 11445 leadout.
        JsonElement p = j.GetProperty("pistes");
        Assert.Equal(3, p.GetArrayLength());
        for (int i = 0; i < 3; i++) {
            Assert.Equal(esperat[i, 0], p[i].GetProperty("num").GetInt32());
            Assert.Equal(esperat[i, 1] == 1, p[i].GetProperty("audio").GetBoolean());
            Assert.Equal(esperat[i, 2], p[i].GetProperty("lba").GetInt32());
            Assert.Equal(esperat[i, 3], p[i].GetProperty("sectors").GetInt32());
        }
        JsonElement t = j.GetProperty("cdtext");
        Assert.Equal(new[] { "Àlbum", "Una", "Cançó" }, JsonSerializer.Deserialize<string[]>(t.GetProperty("titols")));
        Assert.Equal(new[] { "Grup", "Artista", "Altre" }, JsonSerializer.Deserialize<string[]>(t.GetProperty("artistes")));
    }

    [Fact]
    public void RipTreuLaPistaComAWav() {
        Sortida s = Xdisc("rip", "D", "2");
        Assert.Equal(0, s.codi);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(s.dades, 0, 4));
        // The WAV header is 44 bytes. Offset 4 holds the data length plus 36, here 5*2352 = 11760,
        // so 11796. Offset 40 holds the data length.
        Assert.Equal(pista2.Length + 36, BitConverter.ToInt32(s.dades, 4));
        Assert.Equal(pista2.Length, BitConverter.ToInt32(s.dades, 40));
        Assert.Equal(pista2, s.dades[44..]);
        Assert.EndsWith("FI 0", s.err.Trim());
    }

    [Fact]
    public void IsoCopiaElVolum() {
        string f = Path.Combine(dir, "copia.iso");
        Sortida s = Xdisc("iso", "I", f);
        Assert.Equal(0, s.codi);
        Assert.Equal(iso, File.ReadAllBytes(f));
        Assert.EndsWith("FI 0", s.err.Trim());
    }

    [Fact]
    public void EjectTreuElDiscICloseElTorna() {
        // Each call is a new process, so the ejected state must outlast a run for the following
        // toc to fail with code 1.
        Assert.Equal(0, Xdisc("eject", "D").codi);
        Sortida s = Xdisc("toc", "D");
        Assert.Equal(1, s.codi);
        Assert.StartsWith("ERR no hi ha disc", s.err);
        Assert.Equal(0, Xdisc("close", "D").codi);
        Assert.Equal(0, Xdisc("toc", "D").codi);
    }

    [Fact]
    public void DrivesDonaLesUnitatsEnJson() {
        Sortida s = Xdisc("drives");
        Assert.Equal(0, s.codi);
        JsonElement j = JsonDocument.Parse(s.dades).RootElement;
        Assert.Equal(JsonValueKind.Array, j.ValueKind);
        // An empty array also passes; only each key's presence is checked, not its value.
        foreach (JsonElement u in j.EnumerateArray())
            foreach (string k in new[] { "lletra", "tipus", "llesta", "media" })
                Assert.True(u.TryGetProperty(k, out _), k);
    }

    [Fact]
    public void ErrorsDOrdreUnitatIPista() {
        Sortida s = Xdisc();
        // A missing command is a usage error with code 2, unlike the code 1 of drive and track
        // errors.
        Assert.Equal(2, s.codi);
        Assert.StartsWith("ús: xdisc", s.err);
        s = Xdisc("toc", "Q");
        Assert.Equal(1, s.codi);
        Assert.StartsWith("ERR no puc obrir Q", s.err);
        s = Xdisc("rip", "D", "7");
        Assert.Equal(1, s.codi);
        Assert.StartsWith("ERR la pista 7 no existeix", s.err);
    }

    // L'.iso no té àudio: cada sector que no es pot llegir surt a zeros i es compta.
    [Fact]
    public void RipDUnaIsoEscriuZeros() {
        Sortida s = Xdisc("rip", "I", "1");
        Assert.Equal(0, s.codi);
        // The ISO's 8 blocks give 8 raw-size sectors of zeros after the 44-byte header, and FI
        // counts all 8.
        Assert.Equal(new byte[8 * RAW], s.dades[44..]);
        Assert.EndsWith("FI 8", s.err.Trim());
    }

    [Fact]
    public void CueSenseTextDonaLlistesBuides() {
        // Overwriting the cue affects only this test, since the folder is rebuilt for each test.
        File.WriteAllText(Path.Combine(dir, "disc.cue"),
            "FILE \"disc.bin\" BINARY\n  TRACK 01 AUDIO\n    INDEX 01 00:00:00\n");
        Sortida s = Xdisc("toc", "D");
        Assert.Equal(0, s.codi);
        Assert.Equal("{\"titols\":[],\"artistes\":[]}", JsonDocument.Parse(s.dades).RootElement.GetProperty("cdtext").GetRawText());
    }
}
