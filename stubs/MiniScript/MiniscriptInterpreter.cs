// Stand-in for the MiniScript interpreter (Miniscript namespace): the host's handle on one script.
using System;

namespace Miniscript
{
    /// <summary>
    /// Compiles and runs one script a slice at a time; errors go to errorOutput, never to the host.
    /// </summary>
    public class Interpreter
    {
        TextOutputMethod _standardOutput;

        /// <summary>
        /// Receives what the script prints.
        /// </summary>
        public TextOutputMethod standardOutput
        {
            get { return _standardOutput; }
            set
            {
                _standardOutput = value;
                if (vm != null) vm.standardOutput = value;
            }
        }

        /// <summary>
        /// Receives the results of expression statements in interactive use (unused when running a program).
        /// </summary>
        public TextOutputMethod implicitOutput;

        /// <summary>
        /// Receives compiler and runtime errors.
        /// </summary>
        public TextOutputMethod errorOutput;

        /// <summary>
        /// Free for the host (intrinsics reach it through context.interpreter).
        /// </summary>
        public object hostData;

        public TAC.Machine vm;

        string source;
        Parser parser;
        bool compileFailed;

        public Interpreter(string source = null, TextOutputMethod standardOutput = null, TextOutputMethod errorOutput = null)
        {
            this.source = source;
            this.standardOutput = standardOutput ?? (s => Console.WriteLine(s));
            this.errorOutput = errorOutput ?? (s => Console.WriteLine(s));
        }

        /// <summary>
        /// True when there is nothing (more) to run: finished, stopped, or not compiled.
        /// </summary>
        public bool done
        {
            get { return vm == null || vm.done; }
        }

        public bool Running()
        {
            return vm != null && !vm.done;
        }

        public void Stop()
        {
            if (vm != null) vm.Stop();
        }

        /// <summary>
        /// Takes new source; it is compiled by Compile or the next run.
        /// </summary>
        public void Reset(string source = "")
        {
            this.source = source;
            parser = null;
            vm = null;
            compileFailed = false;
        }

        public void Compile()
        {
            // A failed compile is reported once; Reset takes new source.
            if (vm != null || compileFailed) return;
            try
            {
                parser = new Parser();
                parser.Parse(source);
                vm = parser.CreateVM(standardOutput);
                vm.interpreter = new WeakReference(this);
            }
            catch (MiniscriptException mse)
            {
                ReportError(mse);
                vm = null;
                parser = null;
                compileFailed = true;
            }
        }

        /// <summary>
        /// Runs the program again from the top, keeping its globals.
        /// </summary>
        public void Restart()
        {
            if (vm != null) vm.Reset();
        }

        /// <summary>
        /// Runs until the script ends, maxRunTime seconds pass, it yields, or (with returnEarly) an
        /// intrinsic such as wait is still working; the next call goes on from there.
        /// </summary>
        public void RunUntilDone(double maxRunTime = 60, bool returnEarly = true)
        {
            try
            {
                if (vm == null)
                {
                    Compile();
                    if (vm == null) return;
                }
                double startTime = vm.runTime;
                vm.yielding = false;
                while (!vm.done && !vm.yielding)
                {
                    if (vm.runTime - startTime > maxRunTime) return;
                    vm.Step();
                    if (returnEarly && vm.GetTopContext().partialResult != null) return;
                }
            }
            catch (MiniscriptException mse)
            {
                ReportError(mse);
                Stop();
            }
        }

        /// <summary>
        /// Runs one line of the program.
        /// </summary>
        public void Step()
        {
            try
            {
                Compile();
                if (vm != null) vm.Step();
            }
            catch (MiniscriptException mse)
            {
                ReportError(mse);
                Stop();
            }
        }

        /// <summary>
        /// A global variable's value, or null when the script has none of that name.
        /// </summary>
        public Value GetGlobalValue(string varName)
        {
            if (vm == null) return null;
            return vm.globalContext.TryGetVar(varName, out Value result) ? result : null;
        }

        public void SetGlobalValue(string varName, Value value)
        {
            if (vm != null) vm.globalContext.SetVar(varName, value);
        }

        protected virtual void ReportError(MiniscriptException mse)
        {
            errorOutput?.Invoke(mse.Description());
        }
    }
}
