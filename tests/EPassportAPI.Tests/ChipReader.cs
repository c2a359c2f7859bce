using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace EPassportAPI.Tests
{
    /// <summary>
    /// A custom reader that plays a passport chip: it keeps files by id, answers the commands the
    /// library sends and records them. Answers replaces the reply to one instruction byte.
    /// </summary>
    internal class ChipReader : CustomReaderInterface
    {
        public static readonly byte[] Ok = { 0x90, 0x00 };
        public readonly Dictionary<int, byte[]> Files = new Dictionary<int, byte[]>();
        public readonly Dictionary<byte, byte[]> Answers = new Dictionary<byte, byte[]>();
        public readonly List<byte[]> Commands = new List<byte[]>();
        public readonly byte[] Challenge = { 1, 2, 3, 4, 5, 6, 7, 8 };
        public Exception ConnectError;
        public Exception TransmitError;
        public int Connects;
        public int Disconnects;
        public int Resets;
        int m_selected;

        /// <summary>
        /// A chip whose EF.COM lists the datagroups of the given ICAO tags.
        /// </summary>
        public ChipReader(params byte[] datagroupTags)
        {
            Files[0x011E] = Tlv(0x60, Tlv(0x5F01, Encoding.ASCII.GetBytes("0107")), Tlv(0x5C, datagroupTags));
        }

        public void Connect()
        {
            if (ConnectError != null)
                throw ConnectError;
            Connects++;
        }

        public void Disconnect()
        {
            Disconnects++;
        }

        public void Reset()
        {
            Resets++;
        }

        public byte[] SendAPDU(byte[] command)
        {
            Commands.Add(command);
            if (TransmitError != null)
                throw TransmitError;
            if (Answers.TryGetValue(command[1], out byte[] answer))
                return answer;
            switch (command[1])
            {
                case 0xA4:
                    if (command[2] == 0x02)
                        m_selected = command[5] << 8 | command[6];
                    return command[2] != 0x02 || Files.ContainsKey(m_selected) ? Ok : new byte[] { 0x6A, 0x82 };
                case 0xB0:
                    int file = (command[2] & 0x80) != 0 ? 0x0100 | command[2] & 0x1F : m_selected;
                    return Files.ContainsKey(file) ? Files[file].Concat(Ok).ToArray() : new byte[] { 0x6A, 0x82 };
                case 0x84:
                    return Challenge.Concat(Ok).ToArray();
                case 0x88:
                    return new byte[] { 0x5A, 0x5A, 0x90, 0x00 };
                default:
                    return Ok;
            }
        }

        public IEnumerable<byte[]> Sent(byte instruction)
        {
            return Commands.Where(command => command[1] == instruction);
        }

        /// <summary>
        /// Data field of a command with a short Lc.
        /// </summary>
        public static byte[] Data(byte[] command)
        {
            return command.Skip(5).Take(command[4]).ToArray();
        }

        public static byte[] Tlv(int tag, params byte[][] values)
        {
            byte[] value = values.SelectMany(part => part).ToArray();
            byte[] tagBytes = tag > 0xFF ? new[] { (byte)(tag >> 8), (byte)tag } : new[] { (byte)tag };
            return tagBytes.Concat(new[] { (byte)value.Length }).Concat(value).ToArray();
        }

        /// <summary>
        /// A card verifiable certificate with the given authority and holder references.
        /// </summary>
        public static byte[] CVCertificate(string authority, string holder)
        {
            return Tlv(0x7F21, Tlv(0x7F4E, Tlv(0x5F29, new byte[] { 0 }), Tlv(0x42, Encoding.ASCII.GetBytes(authority)), Tlv(0x5F20, Encoding.ASCII.GetBytes(holder))), Tlv(0x5F37, new byte[] { 0xAB, 0xCD }));
        }
    }

    internal static class Expect
    {
        /// <summary>
        /// The code of the EPassportAPIException that action throws.
        /// </summary>
        public static ErrorCode ErrorOf(Action action)
        {
            return Assert.Throws<EPassportAPIException>(action).Error;
        }
    }
}
