// Stand-in for SQL Server (stub): rewrites the T-SQL that the reports send into PostgreSQL 15.
// It covers the constructs the reports use, not T-SQL at large.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stubs
{
    public static class TSqlRewriter
    {
        private const RegexOptions cOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>Rewrites one T-SQL text (a query or the schema's DDL) into PostgreSQL.</summary>
        public static string Rewrite(string pSql)
        {
            List<string> lLiterals = new List<string>();
            // Quoted column aliases become identifiers; N'..' loses its N; then every string
            // literal is lifted out so that no rewrite touches its text.
            string lSql = Regex.Replace(pSql, @"\bAS\s*'([^']*)'", "AS \"$1\"", cOptions);
            lSql = Regex.Replace(lSql, @"(?<![\w'])N'", "'");
            lSql = Regex.Replace(lSql, @"'(?:[^']|'')*'", m => { lLiterals.Add(m.Value); return "\u0001" + (lLiterals.Count - 1) + "\u0002"; });

            lSql = Regex.Replace(lSql, @"\s*WITH\s*\(\s*NOLOCK\s*\)", "", cOptions);
            lSql = Regex.Replace(lSql, @"\[([^\]]+)\]", "\"$1\"");
            lSql = Regex.Replace(lSql, @"\bISNULL\s*\(", "COALESCE(", cOptions);
            lSql = Regex.Replace(lSql, @"\b(DATEDIFF|DATEADD)\s*\(\s*(\w+)\s*,", m => m.Groups[1].Value.ToLowerInvariant() + "('" + m.Groups[2].Value.ToLowerInvariant() + "',", cOptions);
            lSql = Regex.Replace(lSql, @"\bAS\s+NVARCHAR(\s*\(\s*(\d+|MAX)\s*\))?", "AS text", cOptions);
            lSql = Regex.Replace(lSql, @"(?<![\w.])(\d+)(AND|OR)\b", "$1 $2", cOptions);
            lSql = rewriteDdl(lSql);
            lSql = rewriteForXmlPath(lSql, lLiterals);
            lSql = rewriteTop(lSql);
            lSql = rewriteApply(lSql);
            lSql = nullsFirst(lSql);

            return Regex.Replace(lSql, "\u0001(\\d+)\u0002", m => lLiterals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>Column types of the schema's CREATE TABLEs.</summary>
        private static string rewriteDdl(string pSql)
        {
            if (!Regex.IsMatch(pSql, @"\bCREATE\s+TABLE\b", cOptions))
            {
                return pSql;
            }
            string lSql = Regex.Replace(pSql, @"\bNVARCHAR\s*(\(\s*(\d+|MAX)\s*\))?", "citext", cOptions);
            lSql = Regex.Replace(lSql, @"\bDATETIME\b", "timestamp", cOptions);
            lSql = Regex.Replace(lSql, @"\bBIT\b((?:\s+NOT\s+NULL)?)(?:\s+DEFAULT\s+\(?([01])\)?)?",
                m => "boolean" + m.Groups[1].Value + (m.Groups[2].Success ? " DEFAULT " + (m.Groups[2].Value == "1" ? "true" : "false") : ""), cOptions);
            return lSql;
        }

        /// <summary>
        /// (SELECT [DISTINCT] e [AS "text()"] FROM r FOR XML PATH('')) becomes
        /// (SELECT string_agg([DISTINCT] e, '' [ORDER BY e]) FROM r), one at a time.
        /// </summary>
        private static string rewriteForXmlPath(string pSql, List<string> pLiterals)
        {
            Regex lForXml = new Regex(@"\s*FOR\s+XML\s+PATH\s*\(\s*\u0001(\d+)\u0002\s*\)", cOptions);
            Match lMatch;
            while ((lMatch = lForXml.Match(pSql)).Success)
            {
                int lOpen = enclosingParen(pSql, lMatch.Index);
                string lInner = pSql.Substring(lOpen + 1, lMatch.Index - lOpen - 1);
                int lFrom = topLevelKeyword(lInner, "FROM");
                Match lHead = Regex.Match(lInner, @"^\s*SELECT\s+(DISTINCT\s+)?", cOptions);
                string lExpr = lInner.Substring(lHead.Length, lFrom - lHead.Length);
                lExpr = Regex.Replace(lExpr, "\\s+AS\\s*\"text\\(\\)\"\\s*$", "", cOptions).Trim();
                bool lDistinct = lHead.Groups[1].Success;
                pLiterals.Add("''");
                string lEmpty = "\u0001" + (pLiterals.Count - 1) + "\u0002";
                string lAgg = "SELECT string_agg(" + (lDistinct ? "DISTINCT " + lExpr + ", " + lEmpty + " ORDER BY " + lExpr : lExpr + ", " + lEmpty) + ") ";
                pSql = pSql.Substring(0, lOpen + 1) + lAgg + lInner.Substring(lFrom) + pSql.Substring(lMatch.Index + lMatch.Length);
            }
            return pSql;
        }

        /// <summary>SELECT TOP n inside a subquery becomes a LIMIT n at the subquery's end.</summary>
        private static string rewriteTop(string pSql)
        {
            Regex lTop = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", cOptions);
            Match lMatch;
            while ((lMatch = lTop.Match(pSql)).Success)
            {
                int lOpen = enclosingParen(pSql, lMatch.Index);
                int lClose = lOpen < 0 ? pSql.Length : matchingParen(pSql, lOpen);
                pSql = pSql.Substring(0, lClose) + " LIMIT " + lMatch.Groups[1].Value + pSql.Substring(lClose);
                pSql = pSql.Substring(0, lMatch.Index) + "SELECT " + pSql.Substring(lMatch.Index + lMatch.Length);
            }
            return pSql;
        }

        /// <summary>OUTER APPLY (q) a becomes LEFT JOIN LATERAL (q) a ON TRUE; CROSS APPLY a CROSS JOIN LATERAL.</summary>
        private static string rewriteApply(string pSql)
        {
            Regex lApply = new Regex(@"\b(OUTER|CROSS)\s+APPLY\s*\(", cOptions);
            Match lMatch;
            while ((lMatch = lApply.Match(pSql)).Success)
            {
                bool lOuter = lMatch.Groups[1].Value.ToUpperInvariant() == "OUTER";
                int lOpen = lMatch.Index + lMatch.Length - 1;
                int lClose = matchingParen(pSql, lOpen);
                Match lAlias = new Regex(@"\G\s*(AS\s+)?\w+", cOptions).Match(pSql, lClose + 1);
                int lEnd = lAlias.Index + lAlias.Length;
                pSql = pSql.Substring(0, lMatch.Index) + (lOuter ? "LEFT JOIN LATERAL " : "CROSS JOIN LATERAL ") + pSql.Substring(lOpen, lEnd - lOpen)
                    + (lOuter ? " ON TRUE" : "") + pSql.Substring(lEnd);
            }
            return pSql;
        }

        /// <summary>SQL Server sorts NULLs first: each item of the outermost ORDER BY says so.</summary>
        private static string nullsFirst(string pSql)
        {
            Match lOrderBy = Regex.Matches(pSql, @"\bORDER\s+BY\s+", cOptions).LastOrDefault(m => depthAt(pSql, m.Index) == 0);
            if (lOrderBy == null)
            {
                return pSql;
            }
            int lStart = lOrderBy.Index + lOrderBy.Length;
            Match lLimit = Regex.Match(pSql.Substring(lStart), @"\s+LIMIT\s+\d+\s*$", cOptions);
            int lEnd = lLimit.Success ? lStart + lLimit.Index : pSql.Length;
            IEnumerable<string> lItems = splitTopLevel(pSql.Substring(lStart, lEnd - lStart).TrimEnd().TrimEnd(';')).Select(i => i.Trim() + " NULLS FIRST");
            return pSql.Substring(0, lStart) + string.Join(", ", lItems) + pSql.Substring(lEnd);
        }

        private static List<string> splitTopLevel(string pText)
        {
            List<string> lParts = new List<string>();
            int lDepth = 0, lStart = 0;
            for (int i = 0; i < pText.Length; i++)
            {
                lDepth += pText[i] == '(' ? 1 : pText[i] == ')' ? -1 : 0;
                if (lDepth == 0 && pText[i] == ',')
                {
                    lParts.Add(pText.Substring(lStart, i - lStart));
                    lStart = i + 1;
                }
            }
            lParts.Add(pText.Substring(lStart));
            return lParts;
        }

        /// <summary>The index of the '(' that encloses pIndex, or -1 at the top level.</summary>
        private static int enclosingParen(string pSql, int pIndex)
        {
            int lDepth = 0;
            for (int i = pIndex - 1; i >= 0; i--)
            {
                if (pSql[i] == ')')
                {
                    lDepth++;
                }
                else if (pSql[i] == '(')
                {
                    if (lDepth == 0)
                    {
                        return i;
                    }
                    lDepth--;
                }
            }
            return -1;
        }

        private static int matchingParen(string pSql, int pOpen)
        {
            int lDepth = 0;
            for (int i = pOpen; i < pSql.Length; i++)
            {
                lDepth += pSql[i] == '(' ? 1 : pSql[i] == ')' ? -1 : 0;
                if (lDepth == 0)
                {
                    return i;
                }
            }
            return pSql.Length;
        }

        /// <summary>The index of a keyword outside any parentheses of pText, or its length.</summary>
        private static int topLevelKeyword(string pText, string pKeyword)
        {
            Match lMatch = Regex.Matches(pText, @"\b" + pKeyword + @"\b", cOptions).FirstOrDefault(m => depthAt(pText, m.Index) == 0);
            return lMatch == null ? pText.Length : lMatch.Index;
        }

        /// <summary>How many parentheses are open at pIndex (string literals are lifted out first).</summary>
        private static int depthAt(string pSql, int pIndex)
        {
            int lDepth = 0;
            for (int i = 0; i < pIndex; i++)
            {
                lDepth += pSql[i] == '(' ? 1 : pSql[i] == ')' ? -1 : 0;
            }
            return lDepth;
        }
    }
}
