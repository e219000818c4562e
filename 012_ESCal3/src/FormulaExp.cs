/*
 * Evaluates spreadsheet-style formula text. getTokens splits the string into operators, quoted
 * text, #date# literals and numbers, and Execute passes those tokens to the list Eval. That Eval
 * resolves parenthesized ranges recursively, then reduces the remaining tokens one precedence
 * group at a time. Each binary step goes through the three-argument Eval, which passes #...! error
 * tokens through, concatenates with &, does arithmetic on values from val, and hands comparisons
 * to Compare. Intermediate results travel as strings, so every computed value is turned back into
 * text before the next step reads it.
 */
using ESCal3;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;
namespace ESCal3;
public class FormulaExp
    {

    /// <summary>
    /// Operator symbols the tokenizer recognizes, including the two-character comparisons and both
    /// parentheses.
    /// </summary>
    HashSet<string> sOps;
    /// <summary>
    /// Precedence groups, highest first; the list Eval reduces one whole group across the
    /// expression before it moves to the next.
    /// </summary>
    List<List<string>> Grps;
    public FormulaExp()
        {
            sOps = new HashSet<string>(){"+", "-", "*", "/", "&", "^","=", ">", ">=", "<", "<=", "<>","(", ")" };
            Grps = new List<List<string>>() {
                new List<string>(){"^" } ,
                new List<string>(){"*" , "/" },
                new List<string>(){"+" , "-" ,"&" },
                new List<string>(){ "=", ">", ">=", "<", "<=", "<>" } 
            };
        }
    /// <summary>
    /// Scans left to right with i on the last character consumed; for example "1+2&gt;=3" yields 1,
    /// +, 2, &gt;=, 3.
    /// </summary>
    public List<string> getTokens(string exp)
    {
         var result = new List<string>();
        var regex = new Regex(@"\.?\d+(\.\d+)?");
        int i = -1;
        while (i < exp.Length-1)
        {
            i++;
            if (sOps.Contains( exp[i].ToString()))
            {
                // Joins two operator characters into one token when the pair is itself an
                // operator, such as >= or <>.
                if(i<exp.Length-2 && sOps.Contains(exp[i].ToString()+exp[i+1].ToString()))
                {
                    result.Add(exp[i].ToString()+exp[i+1].ToString());
                    i++;
                }
                else
                result.Add(exp[i].ToString());
                continue;
            }
            if (exp[i].ToString() == " ")
                continue;
            if (exp[i].ToString() == "\"")
            {
                // Takes the text between the quotes, without the quotes; a doubled quote is
                // stepped over so it does not end the string, but both of its characters stay in
                // the token.
                for (int j = i+1; j < exp.Length; j++)
                    {
                    if (exp[j].ToString() == "\"")
                    {
                        if (j < exp.Length - 1 && exp[j + 1].ToString() == "\"")
                        {
                            j++;
                            continue;
                        }
                        result.Add($"{exp.Substring(i + 1, j-i-1)}");
                        i = j;
                        break;
                    }
                    }
                continue;
            }
            // Keeps the # marks in the token so val can recognize it as a date.
            if (exp[i].ToString() == "#") //dates
            {
                for (int j = i + 1; j < exp.Length; j++)
                {
                    if (exp[j].ToString() == "#")
                    {
                        result.Add($"{exp.Substring(i, j - i+1)}");
                        i = j;
                        break;
                    }
                }
                continue;
            }
            // Regex.Match searches from i onward, so the number found may start after i; i then
            // jumps to the number's last character, and characters the search passed over produce
            // no token.
            var match = regex.Match(exp, i);
            if (match.Success)
            {
                result.Add($"{match.Value}");
                i = match.Index + match.Value.Length-1;
            }
        }
        return result;
    }
    public object Execute(string exp)
    {
        var tokens = getTokens(exp);
        return Eval(tokens);
    }
    /// <summary>
    /// Evaluates items[startIndex..endIndex], where endIndex -1 means the end of the list; the
    /// result is the string left first in the queue.
    /// </summary>
    object Eval(List<string> items, int startIndex = 0, int endIndex = -1)
    {
        if (endIndex == -1)
            endIndex = items.Count-1;
        var TokenQueue = new Queue<string>();
        var RPNStack = new Stack<string>();
        int i = startIndex;
        for (i = startIndex; i <= endIndex; i++)
        {
            
            var item = items[i];
                if (item == "(")
                {
                // pCounter tracks nesting so only the matching ) closes this group; the inner
                // range is evaluated recursively and its result replaces the whole group as one
                // token.
                var pCounter = 0;
                for (int j = i + 1; j < items.Count;j++)
                {
                    item = items[j];
                    if(item == "(")
                    {
                        pCounter++;
                    } else if(item == ")")
                    {
                        if(pCounter==0)
                        {
                            TokenQueue.Enqueue(Eval(items, i + 1, j - 1).ToString());
                            i = j;
                            break;
                        }
                        pCounter--;
                    }
                }
            } else
                TokenQueue.Enqueue(item);
        }
        // For 2+3*4 the * pass pushes 2, + and 3, then pops 3, reads 4 and pushes 12; the + pass
        // reduces 2 + 12 to 14. Operators in one group therefore associate left to right.
        foreach (var grp in Grps)
        {
            while (TokenQueue.Count > 0)
            {
                var token = TokenQueue.Dequeue();

                if (grp.Contains(token))
                    token = Eval(RPNStack.Count == 0 && token == "-" ? "0" : RPNStack.Pop(), TokenQueue.Dequeue(), token).ToString();

                RPNStack.Push(token);
            }
            if (RPNStack.Count > 0)
            {
                // A Stack enumerates from the top down, so Reverse restores left-to-right order
                // for the next group.
                foreach (var opr in RPNStack.Reverse())
                    TokenQueue.Enqueue(opr);
                RPNStack.Clear();
            }
        }
        // With an empty token list the queue is empty and this Dequeue throws.
        return TokenQueue.Dequeue();
    }

    /// <summary>
    /// Applies one binary operator to two string operands and returns a double, a string or a bool.
    /// </summary>
    object Eval(string a,string b,string op)
    {
        object result;
        // A token that starts with # and ends with ! is an error value and is returned unchanged,
        // with the left operand checked first.
        if(a.StartsWith("#") && a.EndsWith("!"))
        {
            result = a;
        } else if (b.StartsWith("#") && b.EndsWith("!"))
        {
            result = b;
        }
        else if (op=="&")
        {
            result =  a+b;
        } else if (op == "^" || op=="+" || op=="-" || op == "*" || op == "/")
        {
            double dea = 0, deb = 0;
           // Both operands must convert through val; otherwise the result is the #VAlUE! error
           // token.
           if( !val(a,ref dea))
            {
                result = "#VAlUE!";
            } 
            else if(!val(b,ref deb))
            {
                result = "#VAlUE!";
            }
            else if (op == "^")
            {
                result = Math.Pow(dea, deb);
            }
            else if (op == "*")
            {
                result = dea * deb;
            }
            else if (op == "/")
            {
                if (deb == 0)
                    result = "#DIV/0!";
                else
                    result = dea / deb;
            }
            else if (op == "+")
            {
                result = dea + deb;
            }
            else if (op == "-")
            {
                result = dea - deb;
            }
            else result = "#VAlUE!";
        }
        else result = Compare(a, b, op);

        return result;
    }
    /// <summary>
    /// A token wrapped in # is parsed as a date and converted with ToOADate, so dates enter
    /// arithmetic as day counts; any other token must parse as a double.
    /// </summary>
    bool val(string v,ref double d)
    {
        if(v.StartsWith("#") && v.EndsWith("#"))
        {
            DateTime date;
            if(DateTime.TryParse(v,out date))
            {
                d = date.ToOADate();
                return true;
            } else return false;
        }
        if (double.TryParse(v,out d))
        {
            return true;
        }
        return false;

    }
    /// <summary>
    /// = compares text exactly, so 1 and 1.0 are unequal. &gt; and &gt;= compare numerically when
    /// both sides parse as double and ordinally otherwise; &lt;, &lt;= and &lt;&gt; are the
    /// negations of &gt;=, &gt; and =.
    /// </summary>
    bool Compare(string a, string b, string op)
    {
        switch (op)
        {
            case "=":
                return a == b;
            case ">":
            case ">=":
                double da = 0, db = 0;
                if(double.TryParse(a, out da) && double.TryParse(b, out db))
                {
                    if (op == ">")
                        return da > db;
                    return da >= db;
                }
                if(op== ">")
                    return string.CompareOrdinal(a, b)>0;
                return string.CompareOrdinal(a, b) >= 0;
            case "<>":
                return !Compare(a, b, "=");
            case "<":
                return !Compare(a, b, ">=");
            case "<=":
                return !Compare(a, b, ">");
            default:
                // Any other operator string compares as false.
                return false;
        }
    }
    }
