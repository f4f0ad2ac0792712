/*
 * Pulls out the text inside each top-level pair of parentheses, leaving any nested parentheses
 * inside that text. One left-to-right scan tracks nesting depth, remembers where the outermost
 * group opened, and adds its inner text to the list when depth falls back to zero. Any exception
 * is logged through LogHelper, and the list gathered up to that point is returned.
 */
using System;
using System.Collections.Generic;

namespace CyvoLor
{
    public static class Helpers
    {
        /* Searches for a matching close parenthesis, even in the presence of nested
         * parentheses, and collects the text between each outermost pair.
         * see: http://codereview.stackexchange.com/questions/33260/find-matching-brace-for-index-of-opening-brace
         */

        public static List<string> processParenthesisData(string searchStr)
        {
            // Current nesting depth. It is not clamped at zero, so a ')' with no matching '('
            // lowers it for the rest of the scan.
            int openParenthesisCount = 0;
            // Index of the '(' that opened the current outermost group; it is set only when depth
            // goes from 0 to 1.
            int firstParenthesis = 0;
            // Index of the ')' that closed the outermost group. Zero means nothing is waiting to
            // be emitted, which works because a closing ')' can never be at index 0.
            int lastParenthesisIndex = 0;
            List<string> pstring = new List<string>();
            try
            {
                for (int i = 0; i < searchStr.Length; i++)
                {
                    char c = searchStr[i];
                    switch (c)
                    {
                        case '(':
                            openParenthesisCount++;
                            if (openParenthesisCount == 1)
                                firstParenthesis = i;
                            break;
                        case ')':
                            openParenthesisCount--;
                            if (openParenthesisCount == 0)
                                lastParenthesisIndex = i;
                            break;
                    }
                    // Emits once per closed top-level group. For "f(a(b))x(c)": first=1 and last=6
                    // give Substring(2, 4) = "a(b)", then first=8 and last=10 give "c". A final
                    // '(' that never closes adds nothing.
                    if (openParenthesisCount == 0 && lastParenthesisIndex != 0)
                    {
                        string outputstring = searchStr.Substring(firstParenthesis + 1, lastParenthesisIndex - firstParenthesis - 1);
                        pstring.Add(outputstring);
                        lastParenthesisIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A null searchStr throws at searchStr.Length and ends up here, so the caller gets
                // an empty list rather than an exception.
                LogHelper.log("E0Vycm9yIHByb2Nlc3NpbmcgcGFyZW50aGVzaXNEYXRhOiA=" + ex.ToString(), null);
            }

            return pstring;
        }

    }
}
