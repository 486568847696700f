using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

// Accés directe a les unitats de disc sota Windows: llista d'unitats, TOC i
// CD-TEXT en JSON, extracció de pistes d'àudio a WAV i imatges ISO del volum.
// Les dades surten per stdout; el progrés ("P ..." i "FI ...") per stderr.
static class XDisc {
    const uint GENERIC_READ = 0x80000000,
               SHARE_RW = 3,
               OPEN_EXISTING = 3,
               IOCTL_CDROM_READ_TOC     = 0x00024000,
               IOCTL_CDROM_READ_TOC_EX  = 0x00024054,  // TOC estès: CD-TEXT
               IOCTL_CDROM_RAW_READ     = 0x0002403E,
               IOCTL_CDROM_GET_CONFIGURATION = 0x00024058,
               IOCTL_STORAGE_EJECT_MEDIA = 0x002D4808,
               IOCTL_STORAGE_LOAD_MEDIA  = 0x002D480C,
               IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400,
               IOCTL_STORAGE_CHECK_VERIFY2  = 0x002D0800, // disc present? (sense bloquejar)
               IOCTL_DISK_GET_LENGTH_INFO   = 0x0007405C; // total de la unitat, en bytes
    // Bytes d'un sector d'àudio brut i sectors per lectura.
    const int RAW = 2352, CHUNK = 26;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr sa, uint disp, uint flags, IntPtr tpl);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        byte[] inBuf, int inLen, byte[] outBuf, int outLen, out int ret, IntPtr ov);
    [DllImport("kernel32.dll")]
    static extern uint SetErrorMode(uint mode);

    static int Main(string[] a) {
        // Sense això, una unitat sense disc fa que Windows mostri el diàleg
        // d'error crític i l'operació s'encalla esperant un clic.
        SetErrorMode(1);  // SEM_FAILCRITICALERRORS
        try {
            // Exit codes: 0 means success, 1 means an error or a failed IOCTL, 2 means usage or an
            // unknown command. A missing argument throws IndexOutOfRangeException, which is
            // reported as "ERR" with exit 1.
            if (a.Length == 0) { Console.Error.WriteLine("ús: xdisc drives|toc|rip|iso|eject|close"); return 2; }
            switch (a[0]) {
                case "drives": Console.Write(Drives()); return 0;
                case "toc":    Console.Write(Toc(a[1])); return 0;
                case "rip":    return Rip(a[1], int.Parse(a[2]));
                case "iso":    return Iso(a[1], a[2]);
                case "eject":  return Ioctl0(a[1], IOCTL_STORAGE_EJECT_MEDIA) ? 0 : 1;
                case "close":  return Ioctl0(a[1], IOCTL_STORAGE_LOAD_MEDIA) ? 0 : 1;
            }
            return 2;
        } catch (Exception e) {
            Console.Error.WriteLine("ERR " + e.Message); return 1;
        }
    }
    /// <summary>
    /// Only the first character is used, so "d", "D:" and "d:\" all name the same unit.
    /// </summary>
    static string Lletra(string d) { return d.Substring(0, 1).ToUpperInvariant(); }

    static SafeFileHandle Obre(string d, uint access) {
        // \\.\X: opens the device itself, not its file system.
        SafeFileHandle h = CreateFile(@"\\.\" + Lletra(d) + ":", access,
            SHARE_RW, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (h.IsInvalid)
            throw new IOException("no puc obrir " + d + " (" + Marshal.GetLastWin32Error() + ")");
        return h;
    }

    // Comanda sense entrada ni sortida (eject, LOAD_MEDIA).
    static bool Ioctl0(string d, uint code) {
        using (SafeFileHandle h = Obre(d, GENERIC_READ)) {
            int ret;
            return DeviceIoControl(h, code, null, 0, null, 0, out ret, IntPtr.Zero);
        }
    }

    static string Q(string s) {
        if (s == null) return "null";
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s) {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    // Totes les unitats en JSON: tipus, estat, etiqueta, espai, bus USB, model
    // i, per a les òptiques amb disc, el perfil i la mida del disc.
    static string Drives() {
        List<string> outList = new List<string>();
        foreach (DriveInfo di in DriveInfo.GetDrives()) {
            string l = Lletra(di.Name);
            string tipus = di.DriveType == DriveType.CDRom ? "optica"
                         : di.DriveType == DriveType.Removable ? "extraible"
                         : di.DriveType == DriveType.Fixed ? "fix"
                         : di.DriveType == DriveType.Network ? "xarxa" : "altre";
            bool llesta = false; string etiq = null, fs = null;
            long total = 0, lliure = 0;
            // Properties of a unit that is not ready can throw; any failure leaves the defaults in
            // the output.
            try { llesta = di.IsReady;
                  if (llesta) { etiq = di.VolumeLabel; fs = di.DriveFormat;
                                total = di.TotalSize; lliure = di.AvailableFreeSpace; } }
            catch { }
            int bus = -1; string model = null; int perfil = -1;
            try { Propietats(l, out bus, out model); } catch { }
            bool media = llesta;
            long mida = 0;
            if (tipus == "optica") {
                if (!llesta) {                      // bandeja oberta = sense disc
                    try {
                        using (SafeFileHandle h = Obre(l, GENERIC_READ)) {
                            int ret;
                            // The call succeeds only when a medium is present, so its result is
                            // used directly as "media".
                            media = DeviceIoControl(h, IOCTL_STORAGE_CHECK_VERIFY2,
                                null, 0, null, 0, out ret, IntPtr.Zero);
                        }
                    } catch { }
                }
                if (media) {
                    try { perfil = Perfil(l); } catch { }
                    try { mida = MidaDisc(l); } catch { }
                }
            }
            outList.Add("{\"lletra\":" + Q(l) + ",\"tipus\":" + Q(tipus)
                + ",\"llesta\":" + (llesta ? "true" : "false")
                + ",\"etiqueta\":" + Q(etiq) + ",\"fs\":" + Q(fs)
                + ",\"total\":" + total + ",\"lliure\":" + lliure
                + ",\"usb\":" + (bus == 0x07 ? "true" : "false")   // BusTypeUsb
                + ",\"model\":" + Q(model) + ",\"perfil\":" + perfil + ",\"media\":" + (media ? "true" : "false")
                + ",\"mida\":" + mida + "}");
        }
        return "[" + string.Join(",", outList) + "]";
    }

    static void Propietats(string l, out int bus, out string model) {
        bus = -1; model = null;
        using (SafeFileHandle h = Obre(l, 0)) {      // sense GENERIC_READ, que pot exigir admin
            // The query is left zeroed, so PropertyId and QueryType are both 0.
            byte[] q = new byte[12]; byte[] o = new byte[1024]; int ret;
            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, q.Length, o, o.Length, out ret, IntPtr.Zero))
                return;
            // STORAGE_DEVICE_DESCRIPTOR holds the vendor string offset at 12, the product string
            // offset at 16 and BusType at 28. The offsets are relative to the buffer start.
            int off1 = BitConverter.ToInt32(o, 12), off2 = BitConverter.ToInt32(o, 16);
            bus = BitConverter.ToInt32(o, 28);
            string a = Cadena(o, off1), c = Cadena(o, off2);
            model = (a + " " + c).Trim();
        }
    }
    static string Cadena(byte[] b, int off) {
        // Offset 0 means the device reports no string. Offsets outside the buffer are also treated
        // as empty.
        if (off <= 0 || off >= b.Length) return "";
        int z = off; while (z < b.Length && b[z] != 0) z++;
        return Encoding.ASCII.GetString(b, off, z - off).Trim();
    }

    // Perfil actual del disc segons GET CONFIGURATION (Current Profile de la
    // capçalera); -1 si la unitat no respon.
    static int Perfil(string l) {
        using (SafeFileHandle h = Obre(l, GENERIC_READ)) {
            // The input is two 32-bit fields followed by two pointer-sized fields, so its size
            // depends on the process bitness.
            byte[] inb = new byte[IntPtr.Size == 8 ? 24 : 16];   // la resta són punters reservats
            BitConverter.GetBytes(0).CopyTo(inb, 0);             // Feature: llista de perfils
            BitConverter.GetBytes(1).CopyTo(inb, 4);             // RequestType: current
            byte[] outb = new byte[64]; int ret;
            if (!DeviceIoControl(h, IOCTL_CDROM_GET_CONFIGURATION, inb, inb.Length, outb, outb.Length, out ret, IntPtr.Zero))
                return -1;
            // The header is big-endian, as in the MMC layout.
            return (outb[6] << 8) | outb[7];              // Current Profile (bytes 6-7)
        }
    }

    // Longitud total en bytes del disc (IOCTL_DISK_GET_LENGTH_INFO, 8 bytes
    // a la sortida); 0 si no es pot llegir.
    static long MidaDisc(string l) {
        using (SafeFileHandle h = Obre(l, GENERIC_READ)) {
            byte[] outb = new byte[8]; int ret;
            return DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, null, 0, outb, 8, out ret, IntPtr.Zero)
                ? BitConverter.ToInt64(outb, 0) : 0;
        }
    }

    struct Pista { public int num; public bool audio; public int lba; }

    // Pistes del TOC (àudio si el bit de dades del control és 0) amb el seu
    // LBA, i el LBA del lead-out.
    static List<Pista> LlegeixToc(SafeFileHandle h, out int leadout) {
        byte[] o = new byte[4 + 100 * 8]; int ret;
        if (!DeviceIoControl(h, IOCTL_CDROM_READ_TOC, null, 0, o, o.Length, out ret, IntPtr.Zero))
            throw new IOException("no hi ha disc o no es pot llegir el TOC ("
                + Marshal.GetLastWin32Error() + ")");
        int primera = o[2], darrera = o[3];
        List<Pista> r = new List<Pista>(); leadout = 0;
        // The loop runs darrera-primera+2 times, one entry past the last track, so the lead-out
        // descriptor (0xAA) is reached and ends it. The buffer holds 100 descriptors: 99 tracks
        // plus the lead-out.
        for (int i = 0; i <= darrera - primera + 1; i++) {
            int p = 4 + i * 8;
            int ctl = o[p + 1] & 0x0f;
            int num = o[p + 2];
            // MSF to LBA with the 2-second (150-frame) pregap removed. For example, 00:02:00 gives
            // (0*60+2)*75+0-150 = 0, and 12:34:56 gives (12*60+34)*75+56-150 = 56456.
            int lba = (o[p + 5] * 60 + o[p + 6]) * 75 + o[p + 7] - 150;
            if (num == 0xAA) { leadout = lba; break; }              // lead-out
            r.Add(new Pista { num = num, audio = (ctl & 0x04) == 0, lba = lba });
        }
        return r;
    }

    // TOC en JSON: perfil, lead-out, número, tipus, LBA i sectors de cada
    // pista, i els títols i artistes del CD-TEXT.
    static string Toc(string d) {
        int perfil = -1;
        // Perfil opens and closes its own handle, so it runs before the TOC handle is opened.
        try { perfil = Perfil(d); } catch { }
        using (SafeFileHandle h = Obre(d, GENERIC_READ)) {
            int leadout;
            List<Pista> p = LlegeixToc(h, out leadout);
            List<string>[] txt = CdText(h);
            StringBuilder sb = new StringBuilder("{\"perfil\":" + perfil + ",\"leadout\":" + leadout + ",\"pistes\":[");
            for (int i = 0; i < p.Count; i++) {
                // The last track ends at the lead-out. Math.Max keeps the sector count from going
                // negative.
                int fi = i + 1 < p.Count ? p[i + 1].lba : leadout;
                // la darrera pista d'àudio abans d'una de dades perd els 11400
                // sectors de la separació entre sessions
                if (i + 1 < p.Count && p[i].audio && !p[i + 1].audio)
                    fi -= 11400;
                if (i > 0) sb.Append(',');
                sb.Append("{\"num\":" + p[i].num + ",\"audio\":" + (p[i].audio ? "true" : "false")
                    + ",\"lba\":" + p[i].lba + ",\"sectors\":" + Math.Max(0, fi - p[i].lba) + "}");
            }
            sb.Append("],\"cdtext\":{\"titols\":["
                + string.Join(",", txt[0].ConvertAll(Q))
                + "],\"artistes\":[" + string.Join(",", txt[1].ConvertAll(Q)) + "]}}");
            return sb.ToString();
        }
    }

    // CD-TEXT del disc amb IOCTL_CDROM_READ_TOC_EX. Retorna [titols,
    // artistes] per índex de pista (0 = àlbum, 1..n). Si el lector no ho
    // admet, [[],[]].
    static List<string>[] CdText(SafeFileHandle h) {
        // Both lists always exist, so callers can join them even when CD-TEXT is absent.
        List<string>[] r = new List<string>[] { new List<string>(), new List<string>() };
        try {
            byte[] inb = new byte[4]; inb[0] = 5;       // Format: CD_TEXT
            byte[] outb = new byte[64 * 1024]; int ret;
            if (!DeviceIoControl(h, IOCTL_CDROM_READ_TOC_EX, inb, 4, outb, outb.Length, out ret, IntPtr.Zero)
                || ret < 22) return r;
            List<byte>[] bytes = new List<byte>[] { new List<byte>(), new List<byte>() };
            // Past the 4-byte header, the data is a run of 18-byte packs with 12 text bytes each
            // at off+4. ret < 22 means not even one full pack arrived.
            for (int off = 4; off + 18 <= ret; off += 18) {
                int tipus = outb[off], cadena = (outb[off + 3] >> 4) & 7;
                if (cadena != 0) continue;       // només el primer bloc
                if (tipus != 0x80 && tipus != 0x81) continue;
                // Type 0x80 goes to list 0 (titles) and 0x81 to list 1 (artists). The text of
                // consecutive packs is concatenated before splitting.
                for (int k = 0; k < 12; k++) bytes[tipus - 0x80].Add(outb[off + 4 + k]);
            }
            // ISO-8859-1: els caràcters no ASCII del CD-TEXT són Latin-1.
            Encoding lat1 = Encoding.GetEncoding(28591);
            for (int t = 0; t < 2; t++) {
                string s = lat1.GetString(bytes[t].ToArray());
                string previ = ""; 
                // Each name ends in NUL, so the split index is the track number, with 0 for the
                // album. previ keeps the substituted value, so consecutive tabs keep repeating the
                // same name.
                foreach (string x in s.Split('\0')) {
                    string v = x == "\t" ? previ : x;    // tab = repetició del nom anterior
                    r[t].Add(v.Trim()); previ = v;
                }
                while (r[t].Count > 0 && r[t][r[t].Count - 1] == "") r[t].RemoveAt(r[t].Count - 1);
            }
        } catch { }                                 // CD-TEXT opcional
        return r;
    }

    // Llegeix n sectors d'àudio bruts (CDDA) amb IOCTL_CDROM_RAW_READ; el
    // RAW_READ_INFO porta l'offset en unitats de 2048 bytes.
    static bool LlegeixRaw(SafeFileHandle h, int lba, int n, byte[] buf) {
        byte[] inb = new byte[16];
        // The offset is computed in long because lba*2048 overflows int past LBA 1048575.
        BitConverter.GetBytes(lba * 2048L).CopyTo(inb, 0);   // DiskOffset
        BitConverter.GetBytes(n).CopyTo(inb, 8);             // SectorCount
        BitConverter.GetBytes(2).CopyTo(inb, 12);            // TrackMode: CDDA
        int ret;
        // A short read counts as a failure, so the caller retries or zero-fills instead of writing
        // a partial block.
        return DeviceIoControl(h, IOCTL_CDROM_RAW_READ, inb, 16,
                               buf, n * RAW, out ret, IntPtr.Zero) && ret == n * RAW;
    }

    // Extreu la pista num a stdout com a WAV. Si la segueix una pista de dades,
    // en treu els 11400 sectors de la separació entre sessions.
    static int Rip(string d, int num) {
        using (SafeFileHandle h = Obre(d, GENERIC_READ)) {
            int leadout;
            List<Pista> p = LlegeixToc(h, out leadout);
            int k = p.FindIndex(x => x.num == num);
            if (k < 0) throw new IOException("la pista " + num + " no existeix");
            int start = p[k].lba;
            int end = k + 1 < p.Count ? p[k + 1].lba : leadout;
            // Example: if the data track starts at LBA 200000, this audio track ends at 188600.
            if (k + 1 < p.Count && !p[k + 1].audio) end -= 11400;   // separació de sessions
            int total = end - start;

            Stream outS = Console.OpenStandardOutput();
            long size = (long)total * RAW;
            byte[] hdr = new byte[44];
            Encoding.ASCII.GetBytes("RIFF").CopyTo(hdr, 0);
            // The RIFF size is the data size plus the remaining 36 header bytes. Eighty minutes
            // (360000 sectors) is 846720000 bytes, which fits in uint.
            BitConverter.GetBytes((uint)(size + 36)).CopyTo(hdr, 4);
            Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(hdr, 8);
            BitConverter.GetBytes(16).CopyTo(hdr, 16);
            BitConverter.GetBytes((short)1).CopyTo(hdr, 20);
            BitConverter.GetBytes((short)2).CopyTo(hdr, 22);
            BitConverter.GetBytes(44100).CopyTo(hdr, 24);
            // Byte rate is 44100 Hz * 2 channels * 2 bytes = 176400. Block align is 4 bytes per
            // stereo frame.
            BitConverter.GetBytes(176400).CopyTo(hdr, 28);
            BitConverter.GetBytes((short)4).CopyTo(hdr, 32);
            BitConverter.GetBytes((short)16).CopyTo(hdr, 34);
            Encoding.ASCII.GetBytes("data").CopyTo(hdr, 36);
            BitConverter.GetBytes((uint)size).CopyTo(hdr, 40);
            outS.Write(hdr, 0, 44);

            // Each read is 26 * 2352 = 61152 bytes.
            byte[] buf = new byte[RAW * CHUNK];
            int rawZeros = 0;
            int ultim = Environment.TickCount;
            for (int done = 0; done < total; ) {
                int n = Math.Min(CHUNK, total - done);
                bool ok = false;
                // Three tries for the whole block, then five per sector. Either way buf always
                // ends up holding n*RAW bytes, so the data length already written in the header
                // stays exact.
                for (int attempt = 0; attempt < 3 && !ok; attempt++)
                    ok = LlegeixRaw(h, start + done, n, buf);
                if (!ok) {
                    // si falla el bloc sencer, es rellegeix sector a sector i
                    // els que no es poden llegir van a zeros
                    byte[] sector = new byte[RAW];
                    for (int j = 0; j < n; j++) {
                        bool ok1 = false;
                        for (int a = 0; a < 5 && !ok1; a++)
                            ok1 = LlegeixRaw(h, start + done + j, 1, sector);
                        if (!ok1) { Array.Clear(sector, 0, RAW); rawZeros++; }
                        Buffer.BlockCopy(sector, 0, buf, j * RAW, RAW);
                    }
                }
                outS.Write(buf, 0, n * RAW);
                done += n;
                // Progress is printed at most every 250 ms and always once at the end. The
                // difference stays right across a TickCount wrap, because int subtraction is
                // unchecked by default.
                if (Environment.TickCount - ultim > 250 || done == total) {
                    // The format is "P sectors_done sectors_total zeroed_sectors"; stdout carries
                    // only the WAV.
                    Console.Error.WriteLine("P " + done + " " + total + " " + rawZeros);
                    ultim = Environment.TickCount;
                }
            }
            outS.Flush();
            Console.Error.WriteLine("FI " + rawZeros);
            return 0;
        }
    }

    // Copia el volum sencer al fitxer (imatge ISO) en blocs d'1 MB; els
    // sectors de 2048 bytes que no es poden llegir s'escriuen a zeros.
    static int Iso(string d, string fitxer) {
        using (SafeFileHandle h = Obre(d, GENERIC_READ)) {
            long total = 0;
            byte[] lenb = new byte[8]; int ret;
            if (DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, null, 0, lenb, 8, out ret, IntPtr.Zero))
                total = BitConverter.ToInt64(lenb, 0);
            // If the length IOCTL fails or reports 0, the volume size from DriveInfo is used
            // instead.
            if (total <= 0)
                total = new DriveInfo(Lletra(d)).TotalSize;
            // Position is set before every read so that a failed read never leaves the next one at
            // an uncertain offset.
            using (FileStream inS = new FileStream(h, FileAccess.Read, 1 << 20, false))
            using (FileStream outS = new FileStream(fitxer, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
                byte[] buf = new byte[1 << 20];
                long done = 0;
                int zeros = 0;
                int ultim = Environment.TickCount;
                while (done < total) {
                    int want = (int)Math.Min(buf.Length, total - done);
                    int got;
                    try {
                        inS.Position = done;
                        got = inS.Read(buf, 0, want);
                    } catch (IOException) {
                        // A failed sector does not shorten the block: it is zeroed and counted,
                        // and the image keeps its size.
                        got = want;
                        for (int q = 0; q < want; q += 2048) {
                            try {
                                inS.Position = done + q;
                                if (inS.Read(buf, q, 2048) != 2048) throw new IOException();
                            } catch (IOException) {
                                Array.Clear(buf, q, 2048); zeros++;
                            }
                        }
                    }
                    // A read of 0 means the device ended before the reported length, and the copy
                    // stops there.
                    if (got <= 0) break;
                    outS.Write(buf, 0, got);
                    done += got;
                    if (Environment.TickCount - ultim > 300 || done >= total) {
                        Console.Error.WriteLine("P " + done + " " + total + " " + zeros);
                        ultim = Environment.TickCount;
                    }
                }
                Console.Error.WriteLine("FI " + zeros);
            }
        }
        return 0;
    }
}
