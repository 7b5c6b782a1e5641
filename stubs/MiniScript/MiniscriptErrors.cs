// Stand-in for the MiniScript interpreter (Miniscript namespace): the errors a script reports.
using System;

namespace Miniscript
{
    /// <summary>
    /// Where in the source an error happened.
    /// </summary>
    public class SourceLoc
    {
        public string context;
        public int lineNum;

        public SourceLoc(string context, int lineNum)
        {
            this.context = context;
            this.lineNum = lineNum;
        }

        public override string ToString()
        {
            return "[" + (string.IsNullOrEmpty(context) ? "" : context + " ") + "line " + lineNum + "]";
        }
    }

    public class MiniscriptException : Exception
    {
        public SourceLoc location;

        public MiniscriptException() { }

        public MiniscriptException(string message) : base(message) { }

        public MiniscriptException(string context, int lineNum, string message) : base(message)
        {
            location = new SourceLoc(context, lineNum);
        }

        /// <summary>
        /// The text MiniScript shows for the error, e.g. "Runtime Error: ... [line 3]".
        /// </summary>
        public string Description()
        {
            string desc = "Error: ";
            // MiniScript also has a lexer error class that this gives "Lexer Error: ", but this
            // stub has no such class, so only these three prefixes occur.
            if (this is CompilerException) desc = "Compiler Error: ";
            else if (this is RuntimeException) desc = "Runtime Error: ";
            desc += Message;
            if (location != null) desc += " " + location;
            return desc;
        }
    }

    public class CompilerException : MiniscriptException
    {
        public CompilerException(string message) : base(message) { }

        public CompilerException(string context, int lineNum, string message) : base(context, lineNum, message) { }
    }

    public class RuntimeException : MiniscriptException
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class IndexException : RuntimeException
    {
        public IndexException(string message) : base(message) { }
    }

    public class KeyException : RuntimeException
    {
        public KeyException(string key) : base("Key Not Found: '" + key + "' not found in map") { }
    }

    public class TypeException : RuntimeException
    {
        public TypeException(string message) : base(message) { }
    }

    public class TooManyArgumentsException : RuntimeException
    {
        public TooManyArgumentsException() : base("Too Many Arguments") { }
    }

    public class UndefinedIdentifierException : RuntimeException
    {
        public UndefinedIdentifierException(string ident)
            : base("Undefined Identifier: '" + ident + "' is unknown in this context") { }
    }
}
