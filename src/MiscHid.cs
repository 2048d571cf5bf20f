/*
 * Talks to one HID keyboard over HidSharp. Find picks the device by vendor, product, name filters
 * and report size. Open fixes the report lengths and the read buffer. The send and feature methods
 * build zero-padded reports with the report ID in byte 0. Transact combines them into a
 * request-reply exchange: it drains stale input, sends, and polls reads until a matching reply
 * arrives or the retries run out. The send, feature and transact paths throw a no-device error if
 * Open has not succeeded.
 */
using System;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery
{
    internal sealed class MiscHid : IDisposable
    {
        public readonly MiscBoardInfo Board;
        private HidStream stream;
        private byte[] rbuf;
        /// <summary>
        /// Fallback report lengths used when the device will not report its own; they include the
        /// report ID byte.
        /// </summary>
        private int outLen = 65;
        private int featLen = 65;

        public Action<string> Log = _ => { };

        public string Serial { get; private set; } = "";
        public string Product { get; private set; } = "";

        public MiscHid(MiscBoardInfo b)
        {
            Board = b;
        }

        /// <summary>
        /// Strips spaces and uppercases, so "Key Board" and "keyboard" normalise to the same text;
        /// null becomes empty.
        /// </summary>
        private static string Norm(string s) => (s ?? "").Replace(" ", "").ToUpperInvariant();

        /// <summary>
        /// An empty include list lets every name through that stage; any exclude match then rejects
        /// the name.
        /// </summary>
        public static bool NameOK(MiscBoardInfo b, string product)
        {
            string name = Norm(product);
            if (b.NameContains.Length != 0 && !b.NameContains.Any(x => name.Contains(Norm(x))))
                return false;
            return !b.NameExcludes.Any(x => name.Contains(Norm(x)));
        }

        public static HidDevice Find(MiscBoardInfo b)
        {
            return OnboardHid.Find(b.Vid, b.Pid, b.UsageKey, null, d =>
            {
                if (!NameOK(b, OnboardHid.Name(d)))
                    return false;
                // When both length queries throw, both stay zero, so the device is rejected
                // whenever a minimum is set.
                if (b.MinReport > 0)
                {
                    int output = 0;
                    int feature = 0;
                    try { output = d.GetMaxOutputReportLength(); } catch { }
                    try { feature = d.GetMaxFeatureReportLength(); } catch { }
                    if (Math.Max(output, feature) < b.MinReport)
                        return false;
                }
                return true;
            });
        }

        public void Open()
        {
            HidDevice device = Find(Board) ?? throw OnboardException.NoDevice(Board.Title);
            try
            {
                stream = device.Open();
            }
            catch
            {
                throw OnboardException.OpenFailed();
            }
            // The short read timeout makes each Read in Drain and Transact return quickly, so
            // their loops keep control of the total wait.
            stream.ReadTimeout = 30;
            stream.WriteTimeout = 500;
            try { outLen = Math.Max(2, device.GetMaxOutputReportLength()); } catch { }
            try { featLen = Math.Max(2, device.GetMaxFeatureReportLength()); } catch { }
            // At least 65 bytes, so a full report with its ID byte always fits.
            rbuf = new byte[Math.Max(65, device.GetMaxInputReportLength())];
            try { Serial = device.GetSerialNumber() ?? ""; } catch { }
            Product = OnboardHid.Name(device);
            Log("[写进键盘] 打开 " + Board.Title);
        }

        public void Dispose()
        {
            try { stream?.Dispose(); } catch { }
            stream = null;
        }

        public void Drain()
        {
            if (stream == null)
                return;
            // Reads and discards up to 64 queued input reports, stopping at the first empty read
            // or exception, so an old reply is not mistaken for the answer to the next command.
            for (int i = 0; i < 64; i++)
            {
                try
                {
                    if (stream.Read(rbuf) <= 0)
                        break;
                }
                catch
                {
                    break;
                }
            }
        }

        public static void Pump(int ms)
        {
            if (ms > 0)
                Thread.Sleep(ms);
        }

        public void SendOutput(byte[] pkt, int reportId = 0)
        {
            if (stream == null)
                throw OnboardException.NoDevice(Board.Title);
            // The report is padded to the device's output length; for example, with outLen 65 an
            // 8-byte packet becomes the report ID, the 8 packet bytes, then 56 zeros.
            byte[] report = new byte[Math.Max(outLen, pkt.Length + 1)];
            report[0] = (byte)reportId;
            pkt.CopyTo(report, 1);
            try
            {
                stream.Write(report);
            }
            catch (Exception ex)
            {
                throw OnboardException.SendFailed(ex.Message);
            }
        }

        public void SetFeature(byte[] pkt, int reportId = 0)
        {
            if (stream == null)
                throw OnboardException.NoDevice(Board.Title);
            byte[] report = new byte[Math.Max(featLen, pkt.Length + 1)];
            report[0] = (byte)reportId;
            pkt.CopyTo(report, 1);
            try
            {
                stream.SetFeature(report);
            }
            catch (Exception ex)
            {
                throw OnboardException.SendFailed(ex.Message);
            }
        }

        public byte[] GetFeature(int length, int reportId = 0)
        {
            if (stream == null)
                throw OnboardException.NoDevice(Board.Title);
            byte[] report = new byte[Math.Max(featLen, length + 1)];
            report[0] = (byte)reportId;
            try
            {
                stream.GetFeature(report);
            }
            catch (Exception ex)
            {
                throw OnboardException.SendFailed(ex.Message);
            }
            // Drops the report ID byte and returns exactly the requested number of bytes, even if
            // the device report is longer.
            return report.Skip(1).Take(length).ToArray();
        }

        /// <summary>
        /// Each attempt restarts from a drained buffer and resends the packet. A read timeout only
        /// loops back until the deadline, while any other read error aborts at once. A timeout
        /// naming what is raised only after every attempt, at least one, passes without a match.
        /// </summary>
        public byte[] Transact(byte[] pkt, Func<byte[], bool> match, string what, int reportId = 0, int timeoutMs = 800, int tries = 3)
        {
            for (int attempt = 0; attempt < Math.Max(1, tries); attempt++)
            {
                Drain();
                SendOutput(pkt, reportId);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    int count;
                    try
                    {
                        count = stream.Read(rbuf);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception ex)
                    {
                        throw OnboardException.SendFailed(ex.Message);
                    }
                    if (count > 0)
                    {
                        // A leading zero is taken as report ID 0 and stripped, so a 65-byte read
                        // becomes a 64-byte reply; otherwise the whole read is passed to the
                        // matcher.
                        byte[] reply = rbuf[0] == 0
                            ? rbuf.AsSpan(1, count - 1).ToArray()
                            : rbuf.AsSpan(0, count).ToArray();
                        if (match(reply))
                            return reply;
                    }
                }
            }
            throw OnboardException.Timeout(what);
        }
    }
}
