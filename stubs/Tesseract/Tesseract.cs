// Stands in for the Tesseract .NET wrapper: the work is handed to Debian's `tesseract`
// command, whose TSV output is read back into blocks, paragraphs, lines and words.
using System.Diagnostics;

namespace Tesseract
{
    public enum EngineMode
    {
        Default
    }

    public enum PageIteratorLevel
    {
        Block,
        Para,
        TextLine,
        Word,
        Symbol
    }

    public class Pix : IDisposable
    {
        internal byte[] Bytes { get; }

        private Pix(byte[] bytes)
        {
            Bytes = bytes;
        }

        public static Pix LoadFromMemory(byte[] bytes)
        {
            return new Pix(bytes);
        }

        public void Dispose()
        {
        }
    }

    public class TesseractEngine : IDisposable
    {
        private readonly string dataPath;
        private readonly string language;

        public TesseractEngine(string dataPath, string language, EngineMode mode)
        {
            if (!File.Exists(Path.Combine(dataPath, language + ".traineddata")))
                throw new InvalidOperationException($"No training data for '{language}' in {dataPath}.");

            this.dataPath = dataPath;
            this.language = language;
        }

        public Page Process(Pix image)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, image.Bytes);

                var info = new ProcessStartInfo("tesseract")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                foreach (var argument in new[] { file, "stdout", "--tessdata-dir", dataPath, "-l", language, "tsv" })
                    info.ArgumentList.Add(argument);

                using (var process = System.Diagnostics.Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                        throw new InvalidOperationException($"tesseract exited with code {process.ExitCode}: {error.Result.Trim()}");

                    return new Page(ParseTsv(output));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        // Columns: level page_num block_num par_num line_num word_num left top width height conf text.
        // Only word rows (level 5) carry text; their numbers place them in the hierarchy.
        private static List<Word> ParseTsv(string tsv)
        {
            var words = new List<Word>();
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var columns = row.TrimEnd('\r').Split('\t');
                if (columns.Length < 12 || columns[0] != "5" || string.IsNullOrWhiteSpace(columns[11]))
                    continue;

                words.Add(new Word(int.Parse(columns[2]), int.Parse(columns[3]), int.Parse(columns[4]), columns[11]));
            }
            return words;
        }

        public void Dispose()
        {
        }
    }

    internal record Word(int Block, int Para, int Line, string Text);

    public class Page : IDisposable
    {
        private readonly List<Word> words;

        internal Page(List<Word> words)
        {
            this.words = words;
        }

        public string GetText()
        {
            var iterator = new ResultIterator(words);
            var text = "";
            if (words.Count > 0)
            {
                do
                {
                    text += iterator.GetText(PageIteratorLevel.Block);
                } while (iterator.Next(PageIteratorLevel.Block));
            }
            return text;
        }

        public ResultIterator GetIterator()
        {
            return new ResultIterator(words);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Stands on a word. Symbols are not read from the TSV, so the Symbol level is refused.
    /// </summary>
    public class ResultIterator : IDisposable
    {
        private readonly List<Word> words;
        private int position;

        internal ResultIterator(List<Word> words)
        {
            this.words = words;
        }

        public void Begin()
        {
            position = 0;
        }

        /// <summary>
        /// A line is its words joined by spaces and a "\n"; a paragraph is its lines and one more "\n".
        /// Null when the page has no text.
        /// </summary>
        public string GetText(PageIteratorLevel level)
        {
            if (position >= words.Count)
                return null;
            if (level == PageIteratorLevel.Word)
                return words[position].Text;

            int first = position;
            while (first > 0 && Same(level, first - 1, position))
                first--;
            int end = NextStart(level, first);

            var text = "";
            for (int i = first; i < end; i = NextStart(PageIteratorLevel.TextLine, i))
            {
                if (level == PageIteratorLevel.Block && i > first && !Same(PageIteratorLevel.Para, i - 1, i))
                    text += "\n";
                int lineEnd = NextStart(PageIteratorLevel.TextLine, i);
                text += string.Join(" ", words.Skip(i).Take(lineEnd - i).Select(w => w.Text)) + "\n";
            }
            if (level != PageIteratorLevel.TextLine)
                text += "\n";
            return text;
        }

        /// <summary>
        /// Moves to the start of the next element at this level; false at the end of the page.
        /// </summary>
        public bool Next(PageIteratorLevel level)
        {
            if (position >= words.Count)
                return false;
            int next = NextStart(level, position);
            if (next >= words.Count)
            {
                position = words.Count;
                return false;
            }
            position = next;
            return true;
        }

        /// <summary>
        /// Moves to the next element inside the current level; false, without moving, at its last element.
        /// </summary>
        public bool Next(PageIteratorLevel level, PageIteratorLevel element)
        {
            if (position >= words.Count)
                return false;
            int next = NextStart(element, position);
            if (next >= words.Count || !Same(level, position, next))
                return false;
            position = next;
            return true;
        }

        private int NextStart(PageIteratorLevel level, int index)
        {
            int next = index + 1;
            while (next < words.Count && Same(level, index, next))
                next++;
            return next;
        }

        private bool Same(PageIteratorLevel level, int a, int b)
        {
            var x = words[a];
            var y = words[b];
            return level switch
            {
                PageIteratorLevel.Block => x.Block == y.Block,
                PageIteratorLevel.Para => x.Block == y.Block && x.Para == y.Para,
                PageIteratorLevel.TextLine => x.Block == y.Block && x.Para == y.Para && x.Line == y.Line,
                PageIteratorLevel.Word => a == b,
                _ => throw new NotSupportedException("The Symbol level is not read from tesseract's TSV.")
            };
        }

        public void Dispose()
        {
        }
    }
}
