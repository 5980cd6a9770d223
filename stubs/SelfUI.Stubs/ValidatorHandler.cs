// Stands in for the maker's banknote validator handler (Manager.ValidatorHandlers.ValidatorHandler):
// the validator is found and connects, and stacks no note (billing: unpaid).
using System;

namespace Manager.ValidatorHandlers
{
    public class NoteValidator
    {
        public event EventHandler<double> Stacked;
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
            return OperationResult.Ok();
        }

        public static void Disconnect()
        {
        }
    }
}
