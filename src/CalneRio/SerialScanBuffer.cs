/*
 * Collects serial scanner bytes into one buffer and releases a scan only after a quiet gap, then
 * chooses how to show it. Receive appends bytes and restarts the gap timer. Once the gap has
 * passed, FlushAfterIdle copies and clears the buffer and hands it to Dispatch, which tries the
 * passport reader, then the card reader, then text decoding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CalneRio
{
    // The scan gun sends characters rather than one message per scan.
    // Binary standards can place NUL bytes inside one scan, so incrementally
    // buffer until a short quiet period. One scan then yields exactly one
    // identity record, one block of text lines or one binary payload.
    internal sealed class SerialScanBuffer
    {
        const int IdleMilliseconds = 220;
        readonly MemoryStream pending = new MemoryStream();
        readonly Stopwatch idle = new Stopwatch();

        public bool HasPending { get { return pending.Length != 0; } }

        public void Receive(byte[] chunk, int count)
        {
            pending.Write(chunk, 0, count);
            // Restart, not Start, so the gap is measured from the latest chunk.
            idle.Restart();
        }

        public void FlushAfterIdle(
            Action<string> showText,
            Action<byte[]> showBinary,
            Action<List<IdentityFields.Field>, string> showDocument)
        {
            // Reset leaves the stopwatch stopped at zero, so an empty buffer is never dispatched
            // here.
            if (idle.ElapsedMilliseconds < IdleMilliseconds) return;
            byte[] data = pending.ToArray();
            // Clearing first means the scan is dropped even if a callback throws.
            Reset();
            Dispatch(data, showText, showBinary, showDocument);
        }

        public static void Dispatch(
            byte[] data,
            Action<string> showText,
            Action<byte[]> showBinary,
            Action<List<IdentityFields.Field>, string> showDocument)
        {
            List<IdentityFields.Field> passport = IdentityFields.ReadSyrianPassport(data);
            if (passport != null)
            {
                showDocument(passport, "بيانات جواز السفر");
                return;
            }
            List<IdentityFields.Field> card = IdentityFields.ReadSyrianCard(data);
            if (card != null)
            {
                showDocument(card, "بيانات الهوية");
                return;
            }
            string text = DecodeText(data);
            if (text == null) { showBinary(data); return; }
            // Text with recognised labelled fields is shown once, as a block without trailing line
            // breaks; other text goes to showText one non-empty line at a time.
            if (IdentityFields.Read(text).Count > 0) { showText(text.TrimEnd('\r', '\n')); return; }
            foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                showText(line);
        }

        static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        static string DecodeText(byte[] data)
        {
            try
            {
                string s = Utf8.GetString(data);
                foreach (char c in s)
                    if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t' && c != 0x1d)
                        return null;
                return s;
            }
            catch (DecoderFallbackException) { string s = Encoding.GetEncoding(1256).GetString(data); return IdentityFields.Read(s).Count > 0 ? s : null; }
        }

        public void Reset() { pending.SetLength(0); idle.Reset(); }
    }
}
