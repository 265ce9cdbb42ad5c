// Part of the Aspose stand-in: reading and rewriting a page's content stream. A small tokenizer
// finds the marked-content sequences tagged /Artifact (BDC ... EMC) and their byte ranges, so an
// artifact can be cut out while every other byte of the page's content stays as it was.
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;

namespace Aspose.Pdf
{
    internal static class PageContent
    {
        internal enum TokenKind { Operator, Name, Dictionary, Other }

        internal readonly record struct Token(int Start, int End, TokenKind Kind);

        /// <summary>An /Artifact marked sequence: bytes Start to End (past its EMC) and its kind.</summary>
        internal readonly record struct MarkedArtifact(int Start, int End, Artifact.ArtifactSubtype Subtype);

        /// <summary>The page's content streams, decoded and joined in order.</summary>
        public static byte[] Read(PdfPage page)
        {
            using var joined = new MemoryStream();
            foreach (var content in page.Contents)
            {
                var bytes = content.Stream?.UnfilteredValue;
                if (bytes == null)
                {
                    continue;
                }
                joined.Write(bytes);
                joined.WriteByte((byte)'\n');
            }
            return joined.ToArray();
        }

        /// <summary>Replaces the page's content streams by one stream holding these bytes.</summary>
        public static void Write(PdfPage page, byte[] content)
        {
            page.Contents.Elements.Clear();
            page.Contents.AppendContent().CreateStream(content);
        }

        /// <summary>The outermost /Artifact sequences of the content, in the order they appear.</summary>
        public static List<MarkedArtifact> FindArtifacts(PdfPage page, byte[] content)
        {
            var found = new List<MarkedArtifact>();
            var open = new Stack<(int Start, bool IsArtifact, Artifact.ArtifactSubtype Subtype)>();
            var operands = new List<Token>();
            foreach (var token in Tokenize(content))
            {
                if (token.Kind != TokenKind.Operator)
                {
                    operands.Add(token);
                    continue;
                }
                var name = Text(content, token);
                if ((name == "BDC" || name == "BMC") && operands.Count >= 1)
                {
                    var tag = operands[name == "BDC" && operands.Count >= 2 ? operands.Count - 2 : operands.Count - 1];
                    bool isArtifact = tag.Kind == TokenKind.Name && Text(content, tag) == "/Artifact";
                    var subtype = isArtifact && name == "BDC" && operands.Count >= 2
                        ? SubtypeOf(page, content, operands[^1])
                        : Artifact.ArtifactSubtype.Undefined;
                    open.Push((tag.Start, isArtifact, subtype));
                }
                else if (name == "EMC" && open.Count > 0)
                {
                    var begin = open.Pop();
                    if (begin.IsArtifact && !open.Any(outer => outer.IsArtifact))
                    {
                        found.Add(new MarkedArtifact(begin.Start, token.End, begin.Subtype));
                    }
                }
                operands.Clear();
            }
            return found;
        }

        /// <summary>
        /// Cuts bytes Start to End out of the page's content and drops the page's XObject, ExtGState
        /// and font resources that only the cut part used.
        /// </summary>
        public static void Remove(PdfPage page, byte[] content, int start, int end)
        {
            var cut = content.AsSpan(start, end - start).ToArray();
            var rest = new byte[content.Length - cut.Length];
            content.AsSpan(0, start).CopyTo(rest);
            content.AsSpan(end).CopyTo(rest.AsSpan(start));
            Write(page, rest);

            if (ResourcesShared(page))
            {
                return;
            }
            var stillUsed = Names(rest).ToHashSet();
            var resources = page.Elements.GetDictionary("/Resources");
            foreach (var (category, name) in UsedResources(cut))
            {
                if (!stillUsed.Contains(name))
                {
                    resources?.Elements.GetDictionary(category)?.Elements.Remove(name);
                }
            }
        }

        /// <summary>The resources named by Do, gs and Tf, with their resource category.</summary>
        public static IEnumerable<(string Category, string Name)> UsedResources(byte[] content)
        {
            Token? lastName = null;
            Token? firstOperand = null;
            foreach (var token in Tokenize(content))
            {
                if (token.Kind != TokenKind.Operator)
                {
                    firstOperand ??= token;
                    lastName = token.Kind == TokenKind.Name ? token : lastName;
                    continue;
                }
                var category = Text(content, token) switch
                {
                    "Do" => "/XObject",
                    "gs" => "/ExtGState",
                    "Tf" => "/Font",
                    _ => null,
                };
                var named = category == "/Font" ? firstOperand : lastName;
                if (category != null && named is { Kind: TokenKind.Name } resource)
                {
                    yield return (category, Text(content, resource));
                }
                lastName = null;
                firstOperand = null;
            }
        }

        /// <summary>Every name (such as a resource name) the content mentions.</summary>
        public static IEnumerable<string> Names(byte[] content) =>
            Tokenize(content).Where(token => token.Kind == TokenKind.Name).Select(token => Text(content, token));

        public static string Text(byte[] content, Token token) =>
            Encoding.Latin1.GetString(content, token.Start, token.End - token.Start);

        /// <summary>Splits content into operands and operators; inline image data is skipped whole.</summary>
        public static IEnumerable<Token> Tokenize(byte[] content)
        {
            int position = 0;
            while (true)
            {
                position = SkipSpace(content, position);
                if (position >= content.Length)
                {
                    yield break;
                }
                int start = position;
                byte first = content[position];
                TokenKind kind;
                if (first == '/')
                {
                    position = SkipRegular(content, position + 1);
                    kind = TokenKind.Name;
                }
                else if (first == '<' && position + 1 < content.Length && content[position + 1] == '<')
                {
                    position = SkipObject(content, position);
                    kind = TokenKind.Dictionary;
                }
                else if (first == '(' || first == '<' || first == '[')
                {
                    position = SkipObject(content, position);
                    kind = TokenKind.Other;
                }
                else if (IsDelimiter(first))
                {
                    // A stray delimiter (such as an unmatched ')' or '>'): step over it.
                    position++;
                    continue;
                }
                else
                {
                    position = SkipRegular(content, position);
                    var word = Encoding.Latin1.GetString(content, start, position - start);
                    bool isOperand = char.IsDigit(word[0]) || word[0] is '+' or '-' or '.' || word is "true" or "false" or "null";
                    kind = isOperand ? TokenKind.Other : TokenKind.Operator;
                    if (word == "ID")
                    {
                        // Inline image data runs to the first "EI" standing between white space.
                        position = SkipInlineImage(content, position);
                    }
                }
                yield return new Token(start, position, kind);
            }
        }

        /// <summary>Whether another page uses the same resource dictionary as this one.</summary>
        private static bool ResourcesShared(PdfPage page)
        {
            var resources = page.Elements.GetDictionary("/Resources");
            return resources == null || page.Owner.Pages.Cast<PdfPage>().Count(other => ReferenceEquals(other.Elements.GetDictionary("/Resources"), resources)) > 1;
        }

        private static Artifact.ArtifactSubtype SubtypeOf(PdfPage page, byte[] content, Token properties)
        {
            string subtype = null, type = null;
            if (properties.Kind == TokenKind.Dictionary)
            {
                var text = Text(content, properties);
                subtype = Regex.Match(text, @"/Subtype\s*/([^\s/<>\[\]()]+)") is { Success: true } s ? s.Groups[1].Value : null;
                type = Regex.Match(text, @"/Type\s*/([^\s/<>\[\]()]+)") is { Success: true } t ? t.Groups[1].Value : null;
            }
            else if (properties.Kind == TokenKind.Name)
            {
                // A named property list lives in the page's /Properties resources.
                var list = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/Properties")?.Elements.GetDictionary(Text(content, properties));
                subtype = list?.Elements.GetName("/Subtype")?.TrimStart('/');
                type = list?.Elements.GetName("/Type")?.TrimStart('/');
            }
            foreach (var value in new[] { subtype, type })
            {
                if (!string.IsNullOrEmpty(value) && char.IsLetter(value[0]) && Enum.TryParse<Artifact.ArtifactSubtype>(value, out var parsed))
                {
                    return parsed;
                }
            }
            return Artifact.ArtifactSubtype.Undefined;
        }

        private static bool IsSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

        private static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

        private static int SkipSpace(byte[] content, int position)
        {
            while (position < content.Length)
            {
                if (content[position] == '%')
                {
                    while (position < content.Length && content[position] != '\n' && content[position] != '\r')
                    {
                        position++;
                    }
                }
                else if (IsSpace(content[position]))
                {
                    position++;
                }
                else
                {
                    break;
                }
            }
            return position;
        }

        private static int SkipRegular(byte[] content, int position)
        {
            while (position < content.Length && !IsSpace(content[position]) && !IsDelimiter(content[position]))
            {
                position++;
            }
            return position;
        }

        /// <summary>Steps over one string, hex string, array or dictionary, nested ones included.</summary>
        private static int SkipObject(byte[] content, int position)
        {
            byte first = content[position];
            if (first == '(')
            {
                int depth = 0;
                for (; position < content.Length; position++)
                {
                    byte b = content[position];
                    if (b == '\\')
                    {
                        position++;
                    }
                    else if (b == '(')
                    {
                        depth++;
                    }
                    else if (b == ')' && --depth == 0)
                    {
                        return position + 1;
                    }
                }
                return content.Length;
            }
            if (first == '<' && (position + 1 >= content.Length || content[position + 1] != '<'))
            {
                int close = Array.IndexOf(content, (byte)'>', position);
                return close < 0 ? content.Length : close + 1;
            }
            bool isDictionary = first == '<';
            position += isDictionary ? 2 : 1;
            while (true)
            {
                position = SkipSpace(content, position);
                if (position >= content.Length)
                {
                    return content.Length;
                }
                byte b = content[position];
                if (isDictionary && b == '>' && position + 1 < content.Length && content[position + 1] == '>')
                {
                    return position + 2;
                }
                if (!isDictionary && b == ']')
                {
                    return position + 1;
                }
                if (b == '(' || b == '<' || b == '[')
                {
                    position = SkipObject(content, position);
                }
                else if (b == '/')
                {
                    position = SkipRegular(content, position + 1);
                }
                else if (IsDelimiter(b))
                {
                    position++;
                }
                else
                {
                    position = SkipRegular(content, position);
                }
            }
        }

        private static int SkipInlineImage(byte[] content, int position)
        {
            for (int i = position + 1; i + 1 < content.Length; i++)
            {
                if (content[i] == 'E' && content[i + 1] == 'I' && IsSpace(content[i - 1])
                    && (i + 2 == content.Length || IsSpace(content[i + 2]) || IsDelimiter(content[i + 2])))
                {
                    // The "EI" operator itself is left for the next token.
                    return i - 1;
                }
            }
            return content.Length;
        }
    }
}
