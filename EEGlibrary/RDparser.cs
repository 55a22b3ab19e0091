/*
 * Parses text against a grammar given as terminal regexes and "head : body" rule strings. The
 * constructor builds the numbered rules, then scans the whole input once into tokens, taking the
 * longest match at each point. doParse lazily walks every derivation through the mutually
 * recursive parse, which tries a symbol's rules in order, and sequence, which chains a rule body.
 * The parser shares tokens, tokenPos and furthest across the walk, and error is set by either the
 * scan or the parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RDparser
{
    /// <summary>
    /// A grammar symbol: a terminal (token) or the head of one or more rules.
    /// </summary>
    public class SymbolDef
    {
        public string name;
        public bool isTerminal;

        public SymbolDef(string name, bool isTerminal)
        {
            this.name = name;
            this.isTerminal = isTerminal;
        }
    }

    /// <summary>
    /// A terminal; on a token, text holds the text matched.
    /// </summary>
    public class TermDef : SymbolDef
    {
        /// <summary>
        /// Every token made from this terminal carries a copy of this value.
        /// </summary>
        public int symbolInt;
        public Regex pattern;
        public string text;

        public TermDef(string name, int symbolInt, Regex pattern) : base(name, true)
        {
            this.symbolInt = symbolInt;
            this.pattern = pattern;
        }
    }

    public class ParseTree
    {
        /// <summary>
        /// The counter is static and never reset here, so node numbers keep rising across all trees
        /// and parsers in the process.
        /// </summary>
        public static int nextNodeNumber = 0;
        public SymbolDef ruleHead;
        /// <summary>
        /// This is -1 for a token leaf; otherwise it indexes grammar.heads and grammar.bodies.
        /// </summary>
        public int ruleNumber;
        public List<ParseTree> child = new List<ParseTree>();
        public object result;
        public int nodeNumber;

        public ParseTree(SymbolDef ruleHead, int ruleNumber)
        {
            this.ruleHead = ruleHead;
            this.ruleNumber = ruleNumber;
            nodeNumber = nextNodeNumber++;
        }
    }

    /// <summary>
    /// Where the input failed (a character offset) and what was found there.
    /// </summary>
    public class RDError
    {
        /// <summary>
        /// This is a character offset into the scanned text; at the end of input it equals the text
        /// length.
        /// </summary>
        public int position;
        public string found;

        public RDError(int position, string found)
        {
            this.position = position;
            this.found = found;
        }

        public override string ToString()
        {
            return "parse error at position " + position + ": found " +
                (found == null ? "end of input" : "\"" + found + "\"");
        }
    }

    /// <summary>
    /// The rules by number; rule i is heads[i] : bodies[i].
    /// </summary>
    public class Grammar
    {
        /// <summary>
        /// Terminals and rule heads share one namespace, keyed by name.
        /// </summary>
        public Dictionary<string, SymbolDef> symbols = new Dictionary<string, SymbolDef>();
        public List<SymbolDef> heads = new List<SymbolDef>();
        public List<SymbolDef[]> bodies = new List<SymbolDef[]>();

        public SymbolDef matchSymbol(string name)
        {
            SymbolDef symbol;
            // An unknown name gives null, because TryGetValue leaves the default.
            symbols.TryGetValue(name, out symbol);
            return symbol;
        }
    }

    /// <summary>
    /// Recursive-descent parser with backtracking over rules "head : symbol symbol ...".
    /// </summary>
    public class RDparser
    {
        public Grammar grammar = new Grammar();
        public RDError error;
        List<TermDef> tokens = new List<TermDef>();
        List<int> tokenPos = new List<int>();
        int inputLength;
        int furthest;

        public RDparser(TextReader input, List<TermDef> terminals, List<string> rules, string comment)
        {
            foreach (TermDef term in terminals)
                grammar.symbols[term.name] = term;
            // The first pass registers every head so that a body may name a head defined further
            // down. Each rule must contain ':'; otherwise Substring is given length -1 and throws.
            foreach (string rule in rules)
            {
                string head = rule.Substring(0, rule.IndexOf(':')).Trim();
                if (!grammar.symbols.ContainsKey(head))
                    grammar.symbols[head] = new SymbolDef(head, false);
                grammar.heads.Add(grammar.symbols[head]);
            }
            foreach (string rule in rules)
            {
                // The null separator splits on any whitespace, so "expr : term plus expr" gives
                // [term, plus, expr]. An empty body is allowed and matches no tokens. A name that
                // is neither a terminal nor a head throws KeyNotFoundException.
                string[] body = rule.Substring(rule.IndexOf(':') + 1)
                    .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                grammar.bodies.Add(body.Select(name => grammar.symbols[name]).ToArray());
            }
            // The whole input is read and scanned here; a scan error only shows up when doParse is
            // called.
            scan(input.ReadToEnd(), terminals, comment);
        }

        void scan(string text, List<TermDef> terminals, string comment)
        {
            inputLength = text.Length;
            // Anchoring each pattern with \A and \z makes it match the whole candidate substring;
            // the pattern's options are kept.
            List<Regex> wholes = terminals.Select(term => new Regex(@"\A(?:" + term.pattern + @")\z", term.pattern.Options)).ToList();
            int pos = 0;
            while (pos < text.Length)
            {
                if (char.IsWhiteSpace(text[pos]))
                {
                    pos++;
                    continue;
                }
                if (!string.IsNullOrEmpty(comment) && string.CompareOrdinal(text, pos, comment, 0, comment.Length) == 0)
                {
                    int end = text.IndexOf('\n', pos);
                    // The position stops on the '\n' itself, which the whitespace branch then
                    // skips. A comment with no newline runs to the end.
                    pos = end < 0 ? text.Length : end;
                    continue;
                }
                TermDef best = null;
                int bestLength = 0;
                // For each terminal, lengths are tried from the longest down to just above the
                // current best, so the first hit is that terminal's longest match. Only a strictly
                // longer match replaces the best, so the earlier terminal wins a tie. For example,
                // on "<=", a terminal "<" matches length 1 and a terminal "<=" then matches length
                // 2 and wins.
                for (int t = 0; t < terminals.Count; t++)
                {
                    for (int length = text.Length - pos; length > bestLength; length--)
                        if (wholes[t].IsMatch(text.Substring(pos, length)))
                        {
                            best = terminals[t];
                            bestLength = length;
                            break;
                        }
                }
                if (best == null)
                {
                    // The reported text is the run of non-whitespace where scanning failed, for
                    // example "x@y".
                    Match word = new Regex(@"\G\S+").Match(text, pos);
                    error = new RDError(pos, word.Value);
                    return;
                }
                // Each token is its own copy of the terminal, so text can be set without touching
                // the definition.
                tokens.Add(new TermDef(best.name, best.symbolInt, best.pattern) { text = text.Substring(pos, bestLength) });
                tokenPos.Add(pos);
                pos += bestLength;
            }
        }

        /// <summary>
        /// Each parse of the whole input from start; where there is none, null once, with error set.
        /// </summary>
        public IEnumerable<ParseTree> doParse(SymbolDef start)
        {
            bool found = false;
            if (error == null)
            {
                furthest = 0;
                // Parses are yielded as they are found, and a caller that stops early stops the
                // search. Parses that end before the last token push furthest forward.
                foreach (var parse in parse(start, 0))
                {
                    if (parse.Item2 == tokens.Count)
                    {
                        found = true;
                        yield return parse.Item1;
                    }
                    else
                        furthest = Math.Max(furthest, parse.Item2);
                }
                // The error points at the furthest token any attempt reached. If that lies past
                // the last token, the input ended too soon. For example, tokens "1 +" against "e :
                // num plus num" fail at index 2, which is the token count, so the message says end
                // of input.
                if (!found)
                    error = furthest < tokens.Count ?
                        new RDError(tokenPos[furthest], tokens[furthest].text) : new RDError(inputLength, null);
            }
            // When the scan failed or no parse covered all tokens, a single null is yielded and
            // the caller checks error.
            if (!found)
                yield return null;
        }

        /// <summary>
        /// Each way symbol matches the tokens from pos, with the position after it.
        /// </summary>
        IEnumerable<Tuple<ParseTree, int>> parse(SymbolDef symbol, int pos)
        {
            if (symbol.isTerminal)
            {
                // A terminal matches by name only; a failed match still advances furthest.
                if (pos < tokens.Count && tokens[pos].name == symbol.name)
                    yield return Tuple.Create(new ParseTree(tokens[pos], -1), pos + 1);
                else
                    furthest = Math.Max(furthest, pos);
                yield break;
            }
            // Rules are tried in their order, each giving all of its parses. A rule whose body
            // starts with its own head would recurse at the same position until the stack
            // overflows, so the grammar must not be left-recursive.
            for (int rule = 0; rule < grammar.heads.Count; rule++)
            {
                if (grammar.heads[rule] != symbol)
                    continue;
                foreach (var children in sequence(grammar.bodies[rule], 0, pos))
                {
                    ParseTree tree = new ParseTree(symbol, rule);
                    tree.child = children.Item1;
                    yield return Tuple.Create(tree, children.Item2);
                }
            }
        }

        /// <summary>
        /// Yields every way body[k..] matches from pos: each match of the first symbol, combined
        /// with each match of the rest from where that one ended. The number of results can grow
        /// exponentially with ambiguity.
        /// </summary>
        IEnumerable<Tuple<List<ParseTree>, int>> sequence(SymbolDef[] body, int k, int pos)
        {
            if (k == body.Length)
            {
                // Past the end of the body is an empty match that consumes nothing.
                yield return Tuple.Create(new List<ParseTree>(), pos);
                yield break;
            }
            foreach (var first in parse(body[k], pos))
                foreach (var rest in sequence(body, k + 1, first.Item2))
                {
                    var children = new List<ParseTree> { first.Item1 };
                    children.AddRange(rest.Item1);
                    yield return Tuple.Create(children, rest.Item2);
                }
        }
    }
}
