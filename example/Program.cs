using System;
using System.IO;

namespace DotDiff.Example {
    /// <summary>
    /// Compares two xml files and prints each difference with its line, then the difference graph.
    /// </summary>
    public static class Program {
        #region Entry Point
        /// <summary>
        /// Usage: OLD.xml NEW.xml [ID_NODE]
        /// </summary>
        /// <param name="args">The old file, the new file and an optional identifier node.</param>
        public static int Main(string[] args) {
            if (args.Length < 2) {
                Console.WriteLine("usage: DotDiff.Example OLD.xml NEW.xml [ID_NODE]");
                return 1; }
            string newXml = File.ReadAllText(args[1]);
            XmlCompare compare = new XmlCompare();
            compare.LoadOldDocXml(File.ReadAllText(args[0]));
            compare.LoadNewDocXml(newXml);
            if (args.Length > 2) {
                compare.IdNode = args[2]; }
            compare.Compare();
            foreach (DiffInstance current in compare.Differences) {
                int line = compare.XmlFunctions.GetLineNumber(current.NewXml, newXml);
                Console.WriteLine("{0} {1} line {2}", current.Difference, current.XPath, line);
            }
            Console.WriteLine(XmlFunctions.WriteToString(compare.GenerateDifferenceGraph()));
            return 0;
        }
        #endregion
    }
}
