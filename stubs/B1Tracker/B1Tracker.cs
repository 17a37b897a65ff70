// Stand-in for the B1 radio tracker (радиотрекер Б-1), for tests and tries: not the device itself.
// It serves TrackerProtocol's handshake, read and write commands on a pseudo-terminal whose slave path is PortName.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace GALTEREL.Programmer.Stubs;

public sealed class B1Tracker : IDisposable
{
    private const int ReadWrite = 0x2;
    private const int NoControllingTerminal = 0x100;
    private const short PollIn = 0x1;
    private static readonly byte[] Handshake = [0x28, 0x01, 0x42, 0x06, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30];
    private static readonly byte[] ReadCommand = [0x51, 0x40];
    private static readonly byte[] WriteCommand = [0x55, 0x30];
    private const int WriteLength = 48;
    private readonly int _master;
    private readonly int _slave;
    private readonly Thread _thread;
    private readonly List<byte> _input = [];
    private volatile bool _stopped;
    private int _corruptedReads;
    private int _corruptedByte;

    public B1Tracker(byte[] memory)
    {
        if (memory.Length != 64) throw new ArgumentException("Память радиотрекера — 64 байта.", nameof(memory));
        Memory = memory.ToArray();
        _master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new InvalidOperationException($"Не удалось открыть псевдотерминал: errno {Marshal.GetLastPInvokeError()}.");
        PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
        // The slave side stays open here, so the master lives on while the program closes and reopens the port.
        _slave = open(PortName, ReadWrite | NoControllingTerminal);
        _thread = new Thread(Serve) { IsBackground = true, Name = nameof(B1Tracker) };
        _thread.Start();
    }

    public string PortName { get; }

    public byte[] Memory { get; }

    // The next count read replies each carry one flipped bit, at a different byte each time, as on a noisy line.
    public void CorruptNextReads(int count) => _corruptedReads = count;

    public void Dispose()
    {
        _stopped = true;
        _thread.Join();
        close(_slave);
        close(_master);
    }

    public static void Main(string[] args)
    {
        using var tracker = new B1Tracker(Convert.FromHexString(args[0]));
        Console.WriteLine(tracker.PortName);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve()
    {
        var buffer = new byte[256];
        var descriptor = new PollDescriptor { Descriptor = _master, Events = PollIn };
        while (!_stopped)
        {
            if (poll(ref descriptor, 1, 100) <= 0) continue;
            var count = (int)read(_master, buffer, buffer.Length);
            if (count <= 0) continue;
            _input.AddRange(buffer.Take(count));
            Answer();
        }
    }

    private void Answer()
    {
        while (_input.Count > 0)
        {
            if (IsPrefixOf(Handshake) || IsPrefixOf(ReadCommand) || IsPrefixOf(WriteCommand)) return;
            if (StartsWith(Handshake))
            {
                _input.RemoveRange(0, Handshake.Length);
                Send([0x95, 0x20]);
            }
            else if (StartsWith(ReadCommand))
            {
                _input.RemoveRange(0, ReadCommand.Length);
                Send([0x25, 0x40, .. ReadReply()]);
            }
            else if (StartsWith(WriteCommand))
            {
                if (_input.Count < WriteCommand.Length + WriteLength) return;
                _input.CopyTo(WriteCommand.Length, Memory, 0, WriteLength);
                _input.RemoveRange(0, WriteCommand.Length + WriteLength);
                Send([0x75, 0x30]);
            }
            else _input.RemoveAt(0);
        }
    }

    private byte[] ReadReply()
    {
        var reply = Memory.ToArray();
        if (_corruptedReads > 0)
        {
            _corruptedReads--;
            reply[_corruptedByte++ % reply.Length] ^= 0x01;
        }
        return reply;
    }

    private bool IsPrefixOf(byte[] command) => _input.Count < command.Length && command.Take(_input.Count).SequenceEqual(_input);

    private bool StartsWith(byte[] command) => _input.Count >= command.Length && _input.Take(command.Length).SequenceEqual(command);

    private void Send(byte[] data) => write(_master, data, data.Length);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollDescriptor
    {
        public int Descriptor;
        public short Events;
        public short ReturnedEvents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int descriptor);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int descriptor);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int descriptor);

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int descriptor, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int descriptor, byte[] buffer, nint count);

    [DllImport("libc")]
    private static extern int poll(ref PollDescriptor descriptors, nuint count, int timeout);

    [DllImport("libc")]
    private static extern int close(int descriptor);
}
