/*
 * Parses formulas with Evaluator and evaluates them on a fixed row of normalised data. It checks
 * arithmetic, conditions, functions, comments, the running avg window and the positions given in
 * errors.
 */
using System;
using EEGlibrary;
using RDparser;
using Xunit;

namespace Tests
{
    public class EvaluatorTests
    {
        //                          time  d    t    a1   a2   b1   b2   g1   g2   att  med  derived     totPwr
        static double[] normData = { 0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 0.6, double.NaN, 1000 };

        /// <summary>
        /// Asserts that the parse succeeded, then evaluates; a baseline row of 13 zeros is used
        /// unless one is given.
        /// </summary>
        static double derive(string formula, double[] data = null, double[] baseData = null)
        {
            var evaluator = new Evaluator();
            RDError error;
            Assert.True(evaluator.parse(formula, out error));
            Assert.Null(error);
            return evaluator.deriveData(data ?? normData, baseData ?? new double[13]);
        }

        [Fact]
        public void FormulasGiveTheirValues()
        {
            // 0.3 / (0.3 + 0.5) = 0.375; med is 0.6, so the first if gives 1 and the second gives
            // 0.
            Assert.Equal(0.375, derive("a1/(a1+b1)"), 9);
            Assert.Equal(1, derive("if(med>0.5,1,0)"));
            Assert.Equal(0, derive("if(med<0.5,1,0)"));
            Assert.Equal(0.1, derive("abs(d-t)"), 9);
            // max(0.1, 0.2) - min(0.7, 0.8) = -0.5; text after # is ignored.
            Assert.Equal(-0.5, derive("max(d,t)-min(g1,g2)"), 9);
            Assert.Equal(3, derive(" 1 + 2 # a comment"));
        }

        [Fact]
        public void AvgKeepsAWindowOfItsOwn()
        {
            var evaluator = new Evaluator();
            RDError error;
            Assert.True(evaluator.parse("avg(att,3)", out error));
            double[] data = (double[])normData.Clone();
            double result = 0;
            foreach (double att in new[] { 0.9, 0.3, 0.6, 0.0 })
            {
                // Index 9 is att in the normData layout.
                data[9] = att;
                result = evaluator.deriveData(data, new double[13]);
                // After 0.9 and 0.3 the window holds two values: (0.9 + 0.3) / 2 = 0.6.
                if (att == 0.3)
                    Assert.Equal(0.6, result, 9);
            }
            // After four values, the window of 3 holds 0.3, 0.6 and 0.0, which average 0.3; count
            // is 4 after four evaluations.
            Assert.Equal(0.3, result, 9);
            Assert.Equal(4, evaluator.count);
        }

        [Fact]
        public void BadFormulasDoNotParseAndSayWhere()
        {
            var evaluator = new Evaluator();
            RDError error;
            Assert.False(evaluator.parse("a1+alpha", out error));
            // position is the zero-based offset where the unknown name alpha begins.
            Assert.Equal(3, error.position);
            Assert.Contains("alpha", error.ToString());

            Assert.False(evaluator.parse("(a1+b1", out error));
            // An unclosed parenthesis is reported at 6, the length of the input.
            Assert.Equal(6, error.position);
            Assert.Contains("end of input", error.ToString());

            Assert.False(evaluator.parse("a1 b1", out error));
            // Two operands with no operator between them: the error quotes the second one.
            Assert.Contains("\"b1\"", error.ToString());
        }
    }
}
