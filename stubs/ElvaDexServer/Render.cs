// Stands in for the ElvaDex imaging server's renderers: frames and thumbnails as PNG (SkiaSharp), a QR-code-like
// PNG for TOTP registration, small PDFs for reports and attachments, TOTP codes (RFC 6238) and the self-signed
// HTTPS certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SkiaSharp;

namespace ElvaDexServer
{
    public static class Render
    {
        static readonly SKTypeface Face = SKTypeface.FromFamilyName("DejaVu Sans") ?? SKTypeface.Default;

        static byte[] Png(SKBitmap bmp) { using var img = SKImage.FromBitmap(bmp); using var data = img.Encode(SKEncodedImageFormat.Png, 100); return data.ToArray(); }

        /// <summary>A frame of an instance: a grey body shape, a marker that moves from frame to frame, and its labels.</summary>
        public static byte[] Frame(StudySeed s, SeriesSeed se, int instance, int frame, int w, int h)
        {
            w = w > 0 ? w : 512; h = h > 0 ? h : 512;
            using var bmp = new SKBitmap(w, h); using var cv = new SKCanvas(bmp);
            cv.Clear(SKColors.Black);
            float cx = w / 2f, cy = h / 2f, r = Math.Min(w, h) * 0.36f;
            using (var sh = SKShader.CreateRadialGradient(new SKPoint(cx, cy), r, new[] { new SKColor(210, 210, 210), new SKColor(70, 70, 70) }, SKShaderTileMode.Clamp))
            using (var p = new SKPaint { Shader = sh, IsAntialias = true }) cv.DrawOval(cx, cy, r, r * 0.8f, p);
            int frames = se.Frames[Math.Clamp(instance - 1, 0, se.Frames.Length - 1)];
            double a = 2 * Math.PI * ((instance - 1) * 0.15 + (frame - 1) / (double)Math.Max(frames, 1));
            using (var p = new SKPaint { Color = new SKColor(255, 255, 255, 230), IsAntialias = true })
                cv.DrawCircle(cx + (float)(Math.Cos(a) * r * 0.5), cy + (float)(Math.Sin(a) * r * 0.4), r * 0.12f, p);
            Text(cv, w, h, SKColors.Yellow, s.Name.Replace('^', ' '), $"{s.Mod} {s.Date}", s.Desc, $"Series {se.Number}: {se.Desc}", $"Instance {instance}", $"Frame {frame}/{frames}");
            return Png(bmp);
        }

        static void Text(SKCanvas cv, int w, int h, SKColor colour, params string[] lines)
        {
            using var p = new SKPaint { Color = colour, IsAntialias = true, TextSize = Math.Max(8, h / 26f), Typeface = Face };
            float y = p.TextSize + 4;
            foreach (var l in lines) { cv.DrawText(l ?? "", 6, y, p); y += p.TextSize * 1.25f; }
        }

        /// <summary>A plain picture with a title: logos and image attachments.</summary>
        public static byte[] Picture(string title, string subtitle, SKColor bg, int w = 320, int h = 200)
        {
            using var bmp = new SKBitmap(w, h); using var cv = new SKCanvas(bmp);
            cv.Clear(bg);
            using (var p = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4 }) cv.DrawRect(8, 8, w - 16, h - 16, p);
            cv.Translate(14, h / 3f);
            Text(cv, w, h * 2, SKColors.White, title, subtitle);
            return Png(bmp);
        }

        /// <summary>A QR-code-like PNG of the text: finder squares and modules drawn from the text's hash (a stand-in, not a QR encoder).</summary>
        public static byte[] Qr(string text)
        {
            const int n = 25, m = 8, margin = 4;
            var bits = SHA512.HashData(Encoding.UTF8.GetBytes(text)).Concat(SHA512.HashData(Encoding.UTF8.GetBytes(text + "#"))).ToArray();
            using var bmp = new SKBitmap((n + 2 * margin) * m, (n + 2 * margin) * m); using var cv = new SKCanvas(bmp);
            cv.Clear(SKColors.White);
            using var p = new SKPaint { Color = SKColors.Black };
            bool Finder(int x, int y, out bool on)
            {
                foreach (var (fx, fy) in new[] { (0, 0), (n - 7, 0), (0, n - 7) })
                    if (x >= fx && x < fx + 7 && y >= fy && y < fy + 7) { int dx = x - fx, dy = y - fy; on = dx == 0 || dy == 0 || dx == 6 || dy == 6 || (dx >= 2 && dx <= 4 && dy >= 2 && dy <= 4); return true; }
                on = false; return false;
            }
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    bool on = Finder(x, y, out var f) ? f : (bits[i / 8 % bits.Length] >> (i % 8) & 1) == 1;
                    if (on) cv.DrawRect((x + margin) * m, (y + margin) * m, m, m, p);
                }
            return Png(bmp);
        }

        /// <summary>A one-page PDF holding a title and lines of text (Helvetica).</summary>
        public static byte[] Pdf(string title, IEnumerable<string> lines)
        {
            static string Esc(string s) => new string((s ?? "").Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var wrapped = lines.SelectMany(l => { var r = new List<string>(); l ??= ""; do { r.Add(l.Length > 90 ? l.Substring(0, 90) : l); l = l.Length > 90 ? l.Substring(90) : ""; } while (l.Length > 0); return r; }).Take(48);
            var content = $"BT /F1 16 Tf 50 790 Td 20 TL ({Esc(title)}) Tj /F1 11 Tf 15 TL T* " + string.Concat(wrapped.Select(l => $"({Esc(l)}) Tj T* ")) + "ET";
            var objs = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var sb = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
            for (int i = 0; i < objs.Length; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int xref = sb.Length;
            sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
            sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string NewSecret() => new string(RandomNumberGenerator.GetBytes(20).Select(b => B32[b % 32]).ToArray());

        /// <summary>The six-digit TOTP code (HMAC-SHA1, 30 s steps) of a base32 secret.</summary>
        public static string Totp(string secret, long step)
        {
            var key = new List<byte>(); int buf = 0, bits = 0;
            foreach (var c in secret.ToUpperInvariant()) { int v = B32.IndexOf(c); if (v < 0) continue; buf = (buf << 5) | v; bits += 5; if (bits >= 8) { bits -= 8; key.Add((byte)(buf >> bits)); buf &= (1 << bits) - 1; } }
            var msg = BitConverter.GetBytes(step); if (BitConverter.IsLittleEndian) Array.Reverse(msg);
            var h = HMACSHA1.HashData(key.ToArray(), msg); int o = h[^1] & 0xf;
            int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
            return (bin % 1000000).ToString("D6");
        }

        /// <summary>A self-signed server certificate for localhost and 127.0.0.1, kept in pfxPath: made there on the first run.</summary>
        public static X509Certificate2 Certificate(string pfxPath)
        {
            if (!File.Exists(pfxPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pfxPath));
                var tmp = pfxPath + ".tmp" + Environment.ProcessId;
                File.WriteAllBytes(tmp, Certificate().Export(X509ContentType.Pfx));
                try { File.Move(tmp, pfxPath); } catch (IOException) { File.Delete(tmp); }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
        }

        static X509Certificate2 Certificate()
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder(); san.AddDnsName("localhost"); san.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }
    }
}
