// Stand-in for the Active Directory global catalog as SRoutingAgent.MemberOfGroupsAddr reaches it
// (Mono's System.DirectoryServices lacks Invoke and GC:// paths). The directory is the LDIF file
// that DIRECTORY_LDIF names: a dn: line, then attribute: value lines, a blank line between entries.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        public DirectoryEntry(string path)
            : this(path.Equals("GC://rootdse", StringComparison.OrdinalIgnoreCase) ? new[] { "dnshostname: " + Dns.GetHostName() } : new string[0])
        {
        }

        internal DirectoryEntry(IEnumerable<string> lines)
        {
            Properties = lines.Select(line => line.Split(new[] { ':' }, 2))
                .ToLookup(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The entry's values of an attribute, nothing for one that it lacks.</summary>
        public ILookup<string, string> Properties { get; }

        /// <summary>Serves "GET" only: the first value of the attribute that args[0] names.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "GET")
            {
                throw new NotSupportedException(methodName);
            }
            return Properties[(string)args[0]].First();
        }

        public void Close()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return entry;
        }
    }

    public class DirectorySearcher
    {
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
        }

        public string Filter { get; set; }

        public void Dispose()
        {
        }

        internal static IEnumerable<DirectoryEntry> Entries()
        {
            string text = File.ReadAllText(Environment.GetEnvironmentVariable("DIRECTORY_LDIF")).Replace("\r", "");
            return Regex.Split(text, "\n\\s*\n")
                .Select(block => block.Split('\n').Where(line => line.Contains(":")))
                .Where(lines => lines.Any())
                .Select(lines => new DirectoryEntry(lines));
        }

        /// <summary>
        /// Evaluates an equality filter such as (mail=value): \XX is the escaped character, an
        /// unescaped * the wildcard. Returns the first entry that matches, else null.
        /// </summary>
        public SearchResult FindOne()
        {
            string[] filter = Filter.Trim('(', ')').Split(new[] { '=' }, 2);
            StringBuilder pattern = new StringBuilder("^");
            for (int i = 0; i < filter[1].Length; i++)
            {
                char ch = filter[1][i];
                if (ch == '\\')
                {
                    ch = (char)int.Parse(filter[1].Substring(i + 1, 2), NumberStyles.HexNumber);
                    i += 2;
                }
                else if (ch == '*')
                {
                    pattern.Append(".*");
                    continue;
                }
                pattern.Append(Regex.Escape(ch.ToString()));
            }
            Regex value = new Regex(pattern + "$", RegexOptions.IgnoreCase);
            DirectoryEntry found = Entries().FirstOrDefault(entry => entry.Properties[filter[0]].Any(value.IsMatch));
            return found == null ? null : new SearchResult(found);
        }
    }
}
