// Stands in for EA's automation interface (EA.Project). It stands in for EA's diagram renderer
// too, but is not one: the picture of a diagram is a plain enhanced metafile with a frame and the
// diagram's name.
using System.Text;

namespace EA
{
    public class Project
    {
        const int Width = 400;
        const int Height = 300;

        readonly Repository repo;

        internal Project(Repository repo)
        {
            this.repo = repo;
        }

        public string GUIDtoXML(string guid)
        {
            return "EAID_" + guid.Trim('{', '}').Replace('-', '_');
        }

        static string XMLtoGUID(string xmlID)
        {
            return "{" + xmlID.Substring("EAID_".Length).Replace('_', '-') + "}";
        }

        /// <summary>
        /// Writes the diagram's picture as an EMF file: header, pen, brush and font, their
        /// selection, a rectangle framing the picture, the diagram's name and the end record.
        /// </summary>
        public bool PutDiagramImageToFile(string diagramGUID, string fileName, int fileType)
        {
            var diagram = repo.GetDiagramByGuid(XMLtoGUID(diagramGUID));
            if (diagram == null)
            {
                return false;
            }

            var records = new List<byte[]>
            {
                Record(38, 1, 0, 1, 0, 0x000000),          // EMR_CREATEPEN 1: solid, 1 wide, black
                Record(39, 2, 0, 0xFFFFFF, 0),             // EMR_CREATEBRUSHINDIRECT 2: solid white
                Font(3, -14, "Arial"),                     // EMR_EXTCREATEFONTINDIRECTW 3
                Record(37, 1),                             // EMR_SELECTOBJECT
                Record(37, 2),
                Record(37, 3),
                Record(43, 4, 4, Width - 5, Height - 5),   // EMR_RECTANGLE
                Text(12, 10, diagram.Name),                // EMR_EXTTEXTOUTW
                Record(14, 0, 16, 20)                      // EMR_EOF
            };

            var size = 88 + records.Sum(record => record.Length);
            using (var writer = new BinaryWriter(File.Create(fileName)))
            {
                // EMR_HEADER: bounds in pixels, frame in 0.01 mm at 96 dpi, the " EMF" signature,
                // version, size, record count, handles, description, palette, reference device.
                foreach (var value in new[] { 1, 88, 0, 0, Width - 1, Height - 1, 0, 0, Width * 2646 / 100, Height * 2646 / 100,
                    0x464D4520, 0x10000, size, records.Count + 1 })
                {
                    writer.Write(value);
                }
                writer.Write((short)4);
                writer.Write((short)0);
                foreach (var value in new[] { 0, 0, 0, 1024, 768, 271, 203 })
                {
                    writer.Write(value);
                }
                foreach (var record in records)
                {
                    writer.Write(record);
                }
            }
            return true;
        }

        static byte[] Record(int type, params int[] data)
        {
            return Record(type, writer =>
            {
                foreach (var value in data)
                {
                    writer.Write(value);
                }
            });
        }

        static byte[] Record(int type, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            using (var writer = new BinaryWriter(body))
            {
                write(writer);
            }
            var data = body.ToArray();
            var record = new byte[8 + data.Length];
            BitConverter.GetBytes(type).CopyTo(record, 0);
            BitConverter.GetBytes(record.Length).CopyTo(record, 4);
            data.CopyTo(record, 8);
            return record;
        }

        // LOGFONTW: height, width, escapement, orientation, weight, then eight byte fields and a
        // face name of 32 UTF-16 characters.
        static byte[] Font(int index, int height, string face)
        {
            return Record(82, writer =>
            {
                foreach (var value in new[] { index, height, 0, 0, 0, 400 })
                {
                    writer.Write(value);
                }
                writer.Write(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0 });
                writer.Write(Encoding.Unicode.GetBytes(face.PadRight(32, '\0')));
            });
        }

        // EMRTEXT after bounds and graphics mode: reference point at the text's top left, the
        // UTF-16 string and one advance a character.
        static byte[] Text(int x, int y, string text)
        {
            var chars = Encoding.Unicode.GetBytes(text);
            var padded = (chars.Length + 3) / 4 * 4;
            return Record(84, writer =>
            {
                foreach (var value in new[] { x, y, x + 8 * text.Length, y + 16, 1 })
                {
                    writer.Write(value);
                }
                writer.Write(1.0f);
                writer.Write(1.0f);
                foreach (var value in new[] { x, y, text.Length, 76, 0, 0, 0, -1, -1, 76 + padded })
                {
                    writer.Write(value);
                }
                writer.Write(chars);
                writer.Write(new byte[padded - chars.Length]);
                foreach (var ch in text)
                {
                    writer.Write(8);
                }
            });
        }
    }
}
