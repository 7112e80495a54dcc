// A plain stand-in for the C++ math library that the octave resource bundles with the Octave runtime:
// the interface that the plug-in loads functions by, and one function, ones.
using System;

using SMath.Math;
using SMath.Math.Numeric;

namespace CppMathLibrary
{
    public interface IFunction
    {
        TermInfo GetTermInfo(string lang);
        bool TryEvaluateExpression(Entry value, Store context, out Entry result);
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }

    public class Ones : IFunction
    {
        public static int[] Arguments = new int[] { 1, 2 };

        private int _argsCount;

        public Ones(int argsCount)
        {
            _argsCount = argsCount;
        }

        public TermInfo GetTermInfo(string lang)
        {
            return new TermInfo("ones", TermType.Function, _argsCount, "matrix of ones: ones(n) is n by n, ones(n;m) is n by m");
        }

        public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
        {
            // Only numeric evaluation stands in.
            result = null;
            return false;
        }

        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            int rows = Convert.ToInt32(args[0].obj);
            int cols = Convert.ToInt32(args[args.Length - 1].obj);
            TNumber[,] unit = new TNumber[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    unit[i, j] = new TNumber(1);
            result = new TNumber(new TMatrix(unit));
            return true;
        }
    }
}
