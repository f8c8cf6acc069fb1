// Stand-in for CSML (a matrix library that no package registry serves): the members FBPLibSlicing
// calls, a dense real matrix with CSML's 1-based indexer returning Complex.
using System;

namespace CSML
{
    /// <summary>
    /// Only the real part is kept in this stub, whereas CSML's Complex also carries an imaginary
    /// part.
    /// </summary>
    public class Complex
    {
        public double Re;

        public Complex(double re)
        {
            Re = re;
        }
    }

    public class Matrix
    {
        private readonly double[,] m_Values;

        public Matrix(double[,] values)
        {
            m_Values = (double[,])values.Clone();
        }

        public static Matrix Identity(int n)
        {
            double[,] values = new double[n, n];
            for (int i = 0; i < n; i++)
                values[i, i] = 1.0;
            return new Matrix(values);
        }

        /// <summary>1-based, as in CSML.</summary>
        public Complex this[int row, int column]
        {
            // This stub only reads entries, whereas CSML's indexer can also set them.
            get { return new Complex(m_Values[row - 1, column - 1]); }
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            int rows = a.m_Values.GetLength(0), inner = a.m_Values.GetLength(1), columns = b.m_Values.GetLength(1);
            double[,] product = new double[rows, columns];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < columns; j++)
                    for (int k = 0; k < inner; k++)
                        product[i, j] += a.m_Values[i, k] * b.m_Values[k, j];
            return new Matrix(product);
        }

        public static Matrix operator /(Matrix a, double d)
        {
            double[,] quotient = (double[,])a.m_Values.Clone();
            for (int i = 0; i < quotient.GetLength(0); i++)
                for (int j = 0; j < quotient.GetLength(1); j++)
                    quotient[i, j] /= d;
            return new Matrix(quotient);
        }

        public override string ToString()
        {
            string text = "";
            for (int i = 0; i < m_Values.GetLength(0); i++)
            {
                for (int j = 0; j < m_Values.GetLength(1); j++)
                    text += m_Values[i, j] + " ";
                text += "\n";
            }
            return text;
        }
    }
}
