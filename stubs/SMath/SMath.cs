// A plain stand-in for the host program's API: only the members that the plug-in, its start and the
// library stand-in call. The host program itself is not rebuilt.
using System;
using System.Globalization;
using System.Linq;

using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    public class SessionProfile
    {
    }

    public interface IPlugin : IDisposable
    {
        void Initialize();
    }

    public interface IPluginHandleEvaluation : IPlugin
    {
        TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
    }

    public interface IPluginLowLevelEvaluationFast : IPlugin
    {
        bool TryEvaluateExpression(Entry value, Store context, out Entry result);
    }

    public interface IPluginMathNumericEvaluation : IPlugin
    {
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }
}

namespace SMath.Math
{
    public enum TermType
    {
        Function
    }

    public class Store
    {
    }

    public class Term
    {
        public string Text;
        public TermType Type;
        public int ArgsCount;

        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }
    }

    public class Entry : Term
    {
        public Entry(string text, TermType type, int argsCount) : base(text, type, argsCount)
        {
        }
    }

    public class TermInfo : Term
    {
        public string Description;

        public TermInfo(string text, TermType type, int argsCount, string description) : base(text, type, argsCount)
        {
            Description = description;
        }
    }
}

namespace SMath.Math.Numeric
{
    public class TMatrix
    {
        public TNumber[,] unit;

        public TMatrix(TNumber[,] unit)
        {
            this.unit = unit;
        }

        public override string ToString()
        {
            return "[" + String.Join("; ", Enumerable.Range(0, unit.GetLength(0)).Select(i =>
                String.Join(" ", Enumerable.Range(0, unit.GetLength(1)).Select(j => unit[i, j])))) + "]";
        }
    }

    public class TNumber
    {
        public object obj;

        public TNumber(double value)
        {
            obj = value;
        }

        public TNumber(TMatrix matrix)
        {
            obj = matrix;
        }

        public static explicit operator TNumber(TMatrix matrix)
        {
            return new TNumber(matrix);
        }

        public override string ToString()
        {
            return Convert.ToString(obj, CultureInfo.InvariantCulture);
        }
    }
}
