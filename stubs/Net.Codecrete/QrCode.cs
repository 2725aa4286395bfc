// Stand-in for Net.Codecrete.QrCodeGenerator's QrCode: the module matrix is computed by QRCoder.
using System;
using System.Collections;
using System.Collections.Generic;
using QRCoder;

namespace Net.Codecrete.QrCodeGenerator
{
    public class QrCode
    {
        public sealed class Ecc
        {
            public static readonly Ecc Low = new Ecc(QRCodeGenerator.ECCLevel.L);
            public static readonly Ecc Medium = new Ecc(QRCodeGenerator.ECCLevel.M);
            public static readonly Ecc Quartile = new Ecc(QRCodeGenerator.ECCLevel.Q);
            public static readonly Ecc High = new Ecc(QRCodeGenerator.ECCLevel.H);

            internal readonly QRCodeGenerator.ECCLevel Level;

            Ecc(QRCodeGenerator.ECCLevel level) { Level = level; }
        }

        readonly bool[,] mModules;

        public int Size { get; }

        QrCode(bool[,] modules, int size)
        {
            mModules = modules;
            Size = size;
        }

        // Smallest version that fits; the error correction level is raised while the data still fits
        // that version, as Codecrete's EncodeText does.
        public static QrCode EncodeText(string text, Ecc ecl)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (ecl == null) throw new ArgumentNullException(nameof(ecl));
            bool utf8 = false;
            foreach (char c in text) if (c > 0x7F) { utf8 = true; break; }

            // Text that fits no version makes QRCoder throw its own DataTooLongException here,
            // while Codecrete's EncodeText throws the DataTooLongException of
            // Net.Codecrete.QrCodeGenerator instead.
            var data = QRCodeGenerator.GenerateQrCode(text, ecl.Level, utf8);
            var levels = new[] { QRCodeGenerator.ECCLevel.M, QRCodeGenerator.ECCLevel.Q, QRCodeGenerator.ECCLevel.H };
            foreach (var level in levels)
            {
                if (!IsStronger(level, ecl.Level)) continue;
                try
                {
                    var boosted = QRCodeGenerator.GenerateQrCode(text, level, utf8, requestedVersion: data.Version);
                    data.Dispose();
                    data = boosted;
                }
                catch (QRCoder.Exceptions.DataTooLongException)
                {
                    break;
                }
            }

            using (data)
            {
                int size = 17 + 4 * data.Version;
                List<BitArray> matrix = data.ModuleMatrix;
                int quiet = (matrix.Count - size) / 2;
                var modules = new bool[size, size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        modules[y, x] = matrix[y + quiet][x + quiet];
                return new QrCode(modules, size);
            }
        }

        // True for a dark module; false outside the symbol.
        public bool GetModule(int x, int y)
        {
            return x >= 0 && x < Size && y >= 0 && y < Size && mModules[y, x];
        }

        static int Strength(QRCodeGenerator.ECCLevel level) => level switch
        {
            QRCodeGenerator.ECCLevel.L => 0,
            QRCodeGenerator.ECCLevel.M => 1,
            QRCodeGenerator.ECCLevel.Q => 2,
            _ => 3,
        };

        static bool IsStronger(QRCodeGenerator.ECCLevel a, QRCodeGenerator.ECCLevel b) => Strength(a) > Strength(b);
    }
}
