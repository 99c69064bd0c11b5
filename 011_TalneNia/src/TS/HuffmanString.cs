using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NorveRix;

namespace TalneNia.TS
{
    /// <summary>
    /// Decodes Freesat compressed DVB text: byte 0 is 0x1F, byte 1 picks table 1 or 2, and the
    /// bits from byte 2 on are a context Huffman code, each character coded with the prefix code
    /// of the character before it (START before the first), until STOP; after ESCAPE the next 8
    /// bits are the character itself. The provider's tables are not part of this tree. They are
    /// read, when present, from the data folder's freesat.t1 and freesat.t2: one code a line,
    /// "PREV:BITS:NEXT:", PREV and NEXT being a character, START, STOP, ESCAPE or 0xNN (a ':' is
    /// written 0x3A) and BITS the code as 0/1 text. Without a table the text cannot be decoded and
    /// the result is "".
    /// </summary>
    public static class HuffmanString
    {
        private const int START = 0;
        private const int STOP = 0;
        private const int ESCAPE = 1;

        private class Node
        {
            public Node zero, one;
            public int symbol = -1;
        }

        private static Dictionary<int, Node>[] tables = new Dictionary<int, Node>[3];
        private static object tablesLock = new object();

        public static string DecodeString(byte[] data, int length)
        {
            if (length < 3 || data[0] != 0x1F || (data[1] != 1 && data[1] != 2))
                return "";
            Dictionary<int, Node> table = GetTable(data[1]);
            if (table.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder();
            int bit = 16;
            int endBit = length * 8;
            int prev = START;
            while (bit < endBit)
            {
                Node node;
                if (!table.TryGetValue(prev, out node))
                    break;
                while (node != null && node.symbol < 0 && bit < endBit)
                {
                    node = ((data[bit >> 3] >> (7 - (bit & 7))) & 1) == 0 ? node.zero : node.one;
                    bit++;
                }
                if (node == null || node.symbol < 0 || node.symbol == STOP)
                    break;
                int c = node.symbol;
                if (c == ESCAPE)
                {
                    if (bit + 8 > endBit)
                        break;
                    c = 0;
                    for (int i = 0; i < 8; i++, bit++)
                        c = (c << 1) | ((data[bit >> 3] >> (7 - (bit & 7))) & 1);
                }
                sb.Append((char)c);
                prev = c;
            }
            return sb.ToString();
        }

        private static Dictionary<int, Node> GetTable(int number)
        {
            lock (tablesLock)
            {
                if (tables[number] == null)
                {
                    tables[number] = new Dictionary<int, Node>();
                    string file = Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), "freesat.t" + number);
                    if (!File.Exists(file))
                    {
                        Logger.Debug("Freesat Huffman table missing: " + file);
                        return tables[number];
                    }
                    foreach (string line in File.ReadAllLines(file))
                    {
                        string[] fields = line.Trim().Split(':');
                        if (fields.Length < 3 || fields[1].Length == 0)
                            continue;
                        int prev = Symbol(fields[0], true);
                        int next = Symbol(fields[2], false);
                        if (prev < 0 || next < 0)
                        {
                            Logger.Debug("Freesat Huffman table line ignored: " + line);
                            continue;
                        }
                        Node node;
                        if (!tables[number].TryGetValue(prev, out node))
                            tables[number][prev] = node = new Node();
                        foreach (char b in fields[1])
                        {
                            if (b == '0')
                                node = node.zero ?? (node.zero = new Node());
                            else
                                node = node.one ?? (node.one = new Node());
                        }
                        node.symbol = next;
                    }
                }
                return tables[number];
            }
        }

        private static int Symbol(string text, bool previous)
        {
            if (text == "START" && previous)
                return START;
            if (text == "STOP" && !previous)
                return STOP;
            if (text == "ESCAPE")
                return ESCAPE;
            if (text.StartsWith("0x") && text.Length > 2)
                return Convert.ToInt32(text.Substring(2), 16);
            if (text.Length == 1)
                return text[0];
            return -1;
        }
    }
}
