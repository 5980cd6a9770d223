// Stands in for the maker's banknote validator handler (Manager.ValidatorHandlers.ValidatorHandler):
// the validator is found and connects, and stacks no note by itself (billing: unpaid).
using System;

namespace Manager.ValidatorHandlers
{
    public class NoteValidator
    {
        public event EventHandler<double> Stacked;
        internal bool Accepting { get; set; }

        internal void RaiseStacked(double value) => Stacked?.Invoke(this, value);
    }

    public static class ValidatorHandler
    {
        public static NoteValidator Validator { get; private set; }

        public static void Init()
        {
            if (Validator == null) Validator = new NoteValidator();
        }

        public static OperationResult Search() =>
            Validator == null ? OperationResult.Fail("Validator is not initialised.") : OperationResult.Ok();

        public static OperationResult Connect()
        {
            Init();
            Validator.Accepting = true;
            return OperationResult.Ok();
        }

        public static void Disconnect()
        {
            if (Validator != null) Validator.Accepting = false;
        }

        // For tests only (no program code calls it): a note of this value is stacked while connected.
        public static bool StackNote(double value)
        {
            if (Validator == null || !Validator.Accepting) return false;
            Validator.RaiseStacked(value);
            return true;
        }
    }
}
