// Stand-in for the Korean josa helper (Myevan.Korean): ReplaceJosa picks the particle form that
// fits the word before it, e.g. "검을(를)" -> "검을", "나무을(를)" -> "나무를".
using System;
using System.Text;

namespace Myevan
{
    public static class Korean
    {
        // Each entry: the written pattern, the form after a final consonant, the form after none.
        private static readonly string[][] Patterns =
        {
            new[] { "을(를)", "을", "를" }, new[] { "를(을)", "을", "를" }, new[] { "(을)를", "을", "를" },
            new[] { "이(가)", "이", "가" }, new[] { "가(이)", "이", "가" }, new[] { "(이)가", "이", "가" },
            new[] { "은(는)", "은", "는" }, new[] { "는(은)", "은", "는" }, new[] { "(은)는", "은", "는" },
            new[] { "과(와)", "과", "와" }, new[] { "와(과)", "과", "와" }, new[] { "(와)과", "과", "와" },
            new[] { "으로(로)", "으로", "로" }, new[] { "(으)로", "으로", "로" },
            new[] { "이라(라)", "이라", "라" }, new[] { "(이)라", "이라", "라" },
            new[] { "아(야)", "아", "야" }, new[] { "(아)야", "아", "야" },
            new[] { "이여(여)", "이여", "여" }, new[] { "(이)여", "이여", "여" },
            new[] { "이랑(랑)", "이랑", "랑" }, new[] { "(이)랑", "이랑", "랑" },
        };

        /// <summary>
        /// Replaces each particle pattern by the form that fits the last visible character before
        /// it. Rich-text tags before a particle are looked through; a &lt;tag=...&gt; tag is read
        /// as the text the resolver gives for its body.
        /// </summary>
        public static string ReplaceJosa(string src, Func<string, string> tagResolver = null)
        {
            if (string.IsNullOrEmpty(src) || src.IndexOf('(') < 0)
            {
                return src;
            }
            var result = new StringBuilder(src.Length);
            int i = 0;
            while (i < src.Length)
            {
                string[] match = null;
                foreach (string[] pattern in Patterns)
                {
                    if (string.CompareOrdinal(src, i, pattern[0], 0, pattern[0].Length) == 0)
                    {
                        match = pattern;
                        break;
                    }
                }
                if (match == null)
                {
                    result.Append(src[i]);
                    i++;
                    continue;
                }
                char last = LastVisibleChar(result.ToString(), tagResolver);
                int jong = FinalConsonant(last);
                string form;
                if (jong < 0)
                {
                    // Nothing readable before it: keep the pattern as written.
                    form = match[0];
                }
                else if (match[1] == "으로")
                {
                    // ㄹ takes 로, as a vowel does.
                    form = jong == 0 || jong == 8 ? match[2] : match[1];
                }
                else
                {
                    form = jong == 0 ? match[2] : match[1];
                }
                result.Append(form);
                i += match[0].Length;
            }
            return result.ToString();
        }

        private static char LastVisibleChar(string text, Func<string, string> tagResolver)
        {
            int end = text.Length - 1;
            while (end >= 0)
            {
                if (text[end] != '>')
                {
                    return text[end];
                }
                int open = text.LastIndexOf('<', end);
                if (open < 0)
                {
                    return text[end];
                }
                string body = text.Substring(open + 1, end - open - 1);
                if (body.StartsWith("tag=", StringComparison.Ordinal) && tagResolver != null)
                {
                    string resolved = tagResolver(body.Substring(4));
                    if (!string.IsNullOrEmpty(resolved))
                    {
                        char c = LastVisibleChar(resolved, tagResolver);
                        if (c != '\0')
                        {
                            return c;
                        }
                    }
                }
                end = open - 1;
            }
            return '\0';
        }

        /// <summary>
        /// The final-consonant index of a character as read in Korean (0 = none, 8 = ㄹ), or -1 when
        /// it can't be read.
        /// </summary>
        private static int FinalConsonant(char c)
        {
            if (c >= '가' && c <= '힣')
            {
                return (c - '가') % 28;
            }
            if (c >= '0' && c <= '9')
            {
                // 영 일 이 삼 사 오 육 칠 팔 구
                int[] digits = { 21, 8, 0, 16, 0, 0, 1, 8, 8, 0 };
                return digits[c - '0'];
            }
            switch (char.ToLowerInvariant(c))
            {
                case 'l':
                case 'r':
                    return 8;
                case 'm':
                    return 16;
                case 'n':
                    return 4;
                default:
                    return char.IsLetter(c) ? 0 : -1;
            }
        }
    }
}
