/*
 * Turns a user formula into a parse tree and evaluates it against each incoming data sample, while
 * keeping running statistics of the results. The terminals and rules are handed to the
 * recursive-descent parser by parse, which stores the tree in parseTree. Each call to deriveData
 * then walks that tree bottom-up: evaluate visits children first, and process turns each node into
 * a double or a token string. The arithmetic and function helpers compute operator and function
 * nodes, and doAvg keeps a per-node history. Finite results are folded into count, mean, M2, min
 * and max, which stdDev and normal read; reset clears the tree, histories and statistics together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using RDparser;

namespace EEGlibrary
{
    public class Evaluator
    {   // public so can be copied for test
        /// <summary>
        /// Token definitions for the lexer. VAR and OPER are appended by the constructor because
        /// their patterns are built from the static lists below.
        /// </summary>
        public List<TermDef> terminals = new List<TermDef> {
            new TermDef("LP", (int)SymbolType.LP, new Regex(@"\(")),
            new TermDef("RP", (int)SymbolType.RP, new Regex(@"\)")),
            new TermDef("COMMA", (int)SymbolType.COMMA,new Regex(@"\,")),
            new TermDef("NUMBER", (int)SymbolType.NUMBER,new Regex(@"[0-9]*\.?[0-9]+|[0-9]+")),
             new TermDef("FUNC1", (int)SymbolType.FUNC1,
                 new Regex(@"\!|abs|log|sqrt|base|neg")),
             new TermDef("FUNC2", (int)SymbolType.FUNC2,
                 new Regex(@"avg|min|max")),
            new TermDef("FUNC3", (int)SymbolType.FUNC3,new Regex(@"if")),
        };
        /// <summary>
        /// Order matters: the variable at index i is read from normData[i + 1], except totPwr,
        /// which has its own slot.
        /// </summary>
        public static List<string> variables = new List<string>
        {
            "d","t","a1","a2","b1","b2","g1","g2","att","med","totPwr"
        };
        /// <summary>
        /// Each entry is a regex-escaped operator, joined with "|" into the OPER pattern. The text
        /// the lexer matches is the bare symbol (for example "+"), and that is what arithmetic
        /// switches on.
        /// </summary>
        public static List<string> operations = new List<string>
        {
             @"\+", @"\-", @"\*", @"\/", @"\<", @"\>", @"\|", @"\&", @"\="
        };

        /// <summary>
        /// A rule's position in this list is the ruleNumber that process and isBaseFunct test, so
        /// inserting or reordering rules breaks both. listUnit is right-recursive, so all operators
        /// share one precedence and group to the right.
        /// </summary>
        public List<string> rules = new List<string>
        {
                "expression : listUnit",
                "listUnit: unit",
                "listUnit: unit OPER listUnit",
                "unit : NUMBER",
                "unit : VAR",
                "unit : LP expression RP",
                "unit : FUNC1 LP expression RP",
                "unit : FUNC2 LP expression COMMA expression RP",
                "unit : FUNC3 LP expression COMMA expression COMMA expression RP",
        };


        /// <summary>
        /// Builds alternation patterns such as "d|t|a1|…" and "\+|\-|…" from the static lists,
        /// appends VAR and OPER after the fixed terminals, then resets state so the statistics
        /// start empty.
        /// </summary>
        public Evaluator()
        {
            string pattern = "";
            for(int i = 0; i< variables.Count; i++)
            {
                pattern += variables[i];
                if (i < variables.Count - 1)
                {
                    pattern += "|";
                }
            } // for
            terminals.Add(
                   new TermDef("VAR", (int)SymbolType.VAR,new Regex(pattern))
                    );
            pattern = "";
            for (int i = 0; i < operations.Count; i++)
            {
                pattern += operations[i];
                if (i < operations.Count - 1)
                {
                    pattern += "|";
                }
            }
            terminals.Add(new TermDef("OPER", (int)SymbolType.OPER,new Regex(pattern)));

            reset();


        }


        // sames to Stat ...
        public int count;
        public double min;
        public double max;
        public double sum;
        public double mean;
        public double M2;
        public double percent;
        public double last;
        /// <summary>
        /// Welford's online update of mean and M2 alongside min, max and sum. For samples 2 then 4:
        /// the first gives mean 2 and M2 0; the second has delta 2, so mean becomes 3 and M2 adds
        /// 2·1 = 2, and stdDev then returns sqrt(2/2) = 1.
        /// </summary>
        public void addSample(double x)
        {
            // With no samples yet, min and max are pushed to the extremes so the first x sets both
            // of them.
            if (count == 0)
            {
                min = Double.MaxValue;
                max = Double.MinValue;
            }
            count++;
            double delta = x - mean;
            mean += delta / count;
            M2 += delta * (x - mean);
            if (x < min)
                min = x;
            if (x > max)
                max = x;

            sum += x;
            // This is the mean divided by the largest value seen; for samples 2 and 4 it is 6 /
            // (2·4) = 0.75.
            percent = sum / (count * max);
            last = x;
        }

        /// <summary>
        /// NaN in either operand yields NaN. Comparisons and logic yield 1 or 0, with any value not
        /// within 1E-8 of zero counting as true, so "=" compares within that same tolerance.
        /// </summary>
        private double arithmetic(double v1, string oper, double v2)
        {
            if (Double.IsNaN(v1) || Double.IsNaN(v2))
                return Double.NaN;
            switch (oper)
            {
                case "-":
                    return v1 - v2;
                case "+":
                    return v1 + v2;
                case "*":
                    return v1 * v2;
                case "/":
                    return v1 / v2;
                case ">":
                    if (v1 > v2)  return 1;
                    return 0;
                case "<":
                    if (v1 < v2) return 1;
                    return 0;
                case "|":
                    if (isTrue(v1) || isTrue(v2)) return 1;
                    return 0;
                case "&":
                    if (isTrue(v1) && isTrue(v2)) return 1;
                    return 0;
                case "=":
                    if (isZero(v1 - v2)) return 1;
                    return 0;
            } // switch
            throw new ApplicationException("bad parse -- no oper " + oper + ": " + userFormula);
        }

        /// <summary>
        /// Returns NaN until parse has succeeded. Infinite results (for example from dividing by
        /// zero) are turned into NaN, and NaN results are returned without entering the statistics,
        /// so min, max, mean and normal only ever reflect finite values.
        /// </summary>
        public double deriveData(double[] normData, double[] baseData)
        {
            if (parseTree == null)
                return Double.NaN;

            evaluate(parseTree, normData, baseData);
            double dx = (double) parseTree.result;
            if (Double.IsInfinity(dx))
                dx = Double.NaN;
            if (Double.IsNaN(dx))
                return dx;
            addSample(dx);
            return dx;
        } // deriveData


        public Dictionary<int, List<double>> avgDict;   // [node.nodeNumber]list of older values 

        /// <summary>
        /// Each avg(...) call site is keyed by its node number, so two avg calls in one formula
        /// keep separate histories. Every evaluation appends one value, and the window is v2
        /// floored, with a minimum of 1. With window 3 and inputs 2, 4, 6, 8, the list becomes [4,
        /// 6, 8] and the result is 6. With only [2, 4] so far, the divisor drops to 2 and the
        /// result is 3.
        /// </summary>
        private double doAvg(int nodeNumber, double newResponse, double avgOver)
        {
            List<double> avgList;
            if (!avgDict.TryGetValue(nodeNumber, out avgList))
            {
                avgList = new List<double>(100);
                avgDict[nodeNumber] = avgList;
            }
            avgList.Add(newResponse);

            if (avgOver < 1)
                avgOver = 1;
            avgOver = Math.Floor(avgOver);
            // The oldest values are dropped until the list fits the window, which may have shrunk.
            while (avgList.Count > avgOver)
                avgList.RemoveAt(0);
            if (avgOver > avgList.Count)
                avgOver = avgList.Count;

            double avg = 0;
            foreach (double n in avgList)
                avg += n;
            return avg / avgOver;
        } // doAvg

        public ParseTree parseTree;

        /// <summary>
        /// Post-order walk, so every child's result is ready before process reads it. Once a
        /// base(...) node is reached, baseData is passed down as useData, so its whole subtree
        /// reads baseline values while the rest of the tree reads normData.
        /// </summary>
        public void evaluate(ParseTree node, double[] normData, double[] baseData, double[] useData = null)
        {
            if (useData == null)
                useData = normData;
            if (isBaseFunct(node))
                useData = baseData;
            foreach (ParseTree child in node.child)
                evaluate(child, normData,baseData, useData);
            process(node, useData);
        }

        /// <summary>
        /// Only v1 and v2 are checked for NaN. One-argument functions receive 0 for v2, and "if"
        /// returns v3 unchecked when v1 is zero. "!" gives 1 for zero and 0 otherwise, log and sqrt
        /// give NaN outside their domains, and avg treats v2 as the window length.
        /// </summary>
        public double function(string functor, int nodeNumber, double v1, double v2, double v3)
        {
            if (Double.IsNaN(v1) || Double.IsNaN(v2))
                return Double.NaN;
            switch (functor)
            {
                case "!":
                    if (isZero(v1)) return 1;
                    return 0;
                case "abs":
                    return Math.Abs(v1);
                case "neg":
                    return -v1;
                case "base":
                    return v1;
                case "log":
                    if (v1 <= 0)
                        return Double.NaN;
                    return Math.Log(v1);
                case "sqrt":
                    if (v1 < 0)
                        return Double.NaN;
                    return Math.Sqrt(v1);
                case "min":
                    return Math.Min(v1, v2);
                case "max":
                    return Math.Max(v1, v2);
                case "avg":
                    return doAvg(nodeNumber, v1, v2);
                case "if":
                    if (isTrue(v1)) return v2;
                    return v3;
            } // switch
            throw new ApplicationException("bad parse -- no funct " + functor + ": " + userFormula);
        }

        /// <summary>
        /// Rule 6 is the FUNC1 rule, whose first child is the function-name token, so this is true
        /// only for a base(...) call.
        /// </summary>
        public bool isBaseFunct(ParseTree node)
        {
            if (node.ruleNumber == 6 && node.child.Count > 0 && node.child[0].ruleHead.isTerminal
                  && ((TermDef)node.child[0].ruleHead).text == "base"
                  )
                return true;
            return false;
        }

        /// <summary>
        /// Tolerance shared by the logic operators, "=", "!" and normal.
        /// </summary>
        public static bool isZero(double v1)
        {
            return Math.Abs(v1) < 1E-8;
        }

        public static bool isTrue(double v1)
        {
            return !isZero(v1);
        }


        /// <summary>
        /// Scales x against the running min and max. For example, with min 2 and max 6, x = 5 gives
        /// 0.75. A zero range gives 0, and after reset (min 0, max 1) x is returned unchanged.
        /// </summary>
        public double normal(double x)
        {
            double range = max - min;
            if (isZero(range))
                return 0;
            else return (x - min) / range;
        }

        /// <summary>
        /// Keeps the formula text for error messages and takes the first tree the parser yields. A
        /// null root copies the parser's error and returns false. If no tree is yielded at all,
        /// true is returned and parseTree keeps its prior value.
        /// </summary>
        public bool parse(string userFormula, out RDError error)
        {
            error = null;
            this.userFormula = userFormula;
            RDparser.RDparser parser = new RDparser.RDparser(new StringReader(userFormula),
                terminals, rules, "#"); //# is never matched
            SymbolDef start = parser.grammar.matchSymbol("expression");
            foreach (ParseTree root in parser.doParse(start))   // should only iterate just once
            {
                if (root == null)
                {
                    error = parser.error;
                    return false;
                }
                parseTree = root;
                break;  // use 1st valid parse
            }
            return true;

        }//parse




        public string userFormula;

        /// <summary>
        /// Population standard deviation (M2 divided by count, not count − 1); 0 when no sample has
        /// been added.
        /// </summary>
        public double stdDev()
        {
            if (count > 0)
                return Math.Sqrt(M2 / count);
            else return 0;
        }  // stdDev

        /// <summary>
        /// Terminal nodes hold a double for NUMBER and their matched text otherwise, which is why
        /// rule cases cast operator and function children to string. The child indexes used below
        /// count the LP, COMMA and RP tokens, so arguments sit at 2, 4 and 6.
        /// </summary>
        public void process(ParseTree node, double[] normData)
        {

            if (node.ruleHead.isTerminal)
            {
                TermDef term = (TermDef)node.ruleHead;
                if (term.symbolInt == (int)SymbolType.NUMBER)
                    node.result = Double.Parse(term.text, System.Globalization.CultureInfo.InvariantCulture);
                else node.result = term.text;
                return;
            }
            bool varMatched;
            switch (node.ruleNumber)
                {
                    case 0: //expression : listUnit
                        node.result = node.child[0].result;
                        break;
                    case 1: //listUnit: unit
                        node.result = node.child[0].result;
                        break;
                    case 2: //listUnit: unit OPER listUnit
                        // Because of right recursion, "8 - 4 - 2" is evaluated as 8 - (4 - 2) = 6.
                        node.result = arithmetic((double)node.child[0].result, (string)node.child[1].result,
                            (double)node.child[2].result);
                        break;
                    case 3: //unit : NUMBER
                        node.result = node.child[0].result;
                        break;
                    case 4: //unit : VAR
                        varMatched = false;
                        for (int i = 0; i < variables.Count; i++)
                        {
                            if ((string)node.child[0].result == variables[i])
                            {
                                // The first variable name maps to slot 1 because slot 0 of every
                                // sample holds the time, so "d" reads index 1; "totPwr" comes
                                // after the derived value's slot in the sample.
                                node.result = normData[variables[i] == "totPwr" ? Sample.totPwrIndx + 1 : i + 1];
                                varMatched = true;
                                break;
                            }
                        } // for
                        if (!varMatched)
                            throw new ApplicationException("bad variable name");
                        break;
                    case 5: //unit : LP expression RP
                        node.result = (double)node.child[1].result;
                        break;
                    case 6: //unit : FUNC1 LP expression RP
                        node.result = function((string)node.child[0].result, node.nodeNumber, (double)node.child[2].result,0,0);
                        break;
                    case 7: //unit : FUNC2 LP expression COMMA expression RP
                        node.result = function((string)node.child[0].result, node.nodeNumber, (double)node.child[2].result,
                            (double)node.child[4].result,0);
                        break;
                    case 8: //unit : FUNC3 LP expression COMMA expression COMMA expression RP
                        node.result = function((string)node.child[0].result, node.nodeNumber, (double)node.child[2].result,
                            (double)node.child[4].result,(double)node.child[6].result);
                        break;
                       
                    default:
                        throw new ApplicationException("no such rule");
                }
        } // process

        /// <summary>
        /// Must precede parse when switching formulas. It also restarts the static node numbering
        /// that doAvg keys on, so histories from an old tree cannot attach to the new one, and
        /// deriveData returns NaN until parse runs again.
        /// </summary>
        public void reset()
        {
            avgDict = new Dictionary<int, List<double>>(100);
            ParseTree.nextNodeNumber = 0;
            parseTree = null;
            count = 0;
            min = 0;
            max = 1;
            sum = 0;
            mean = 0;
            M2 = 0;
        }   //reset

    }
}
