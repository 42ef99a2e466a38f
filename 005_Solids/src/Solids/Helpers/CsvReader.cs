using System.Collections.Generic;
using System.Text;

namespace selbevex.Helpers.CSVHelper
{
    // Reads comma separated text (as Excel writes it): fields may be quoted; a quoted
    // field may hold the separator, line breaks and doubled quotes ("").
    public class CsvReader
    {
        private readonly char separator;

        // separator: null means a comma
        public CsvReader(char? separator)
        {
            this.separator = separator ?? ',';
        }

        // One string[] per line; an empty line gives an empty array.
        public IEnumerable<string[]> ReadFromContents(string contents)
        {
            var rows = new List<string[]>();
            if (string.IsNullOrEmpty(contents)) return rows;

            var fields = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            bool lineHasData = false;
            int i = 0;
            if (contents[0] == '\uFEFF') i = 1;

            for (; i < contents.Length; i++)
            {
                char c = contents[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < contents.Length && contents[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    inQuotes = true;
                    lineHasData = true;
                }
                else if (c == separator)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    lineHasData = true;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < contents.Length && contents[i + 1] == '\n') i++;
                    if (lineHasData || field.Length > 0) fields.Add(field.ToString());
                    rows.Add(fields.ToArray());
                    fields.Clear();
                    field.Clear();
                    lineHasData = false;
                }
                else
                {
                    field.Append(c);
                    lineHasData = true;
                }
            }
            if (lineHasData || field.Length > 0)
            {
                fields.Add(field.ToString());
                rows.Add(fields.ToArray());
            }
            return rows;
        }
    }
}
