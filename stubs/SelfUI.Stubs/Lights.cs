// Stands in for the maker's light controllers (Manager.ArduinoHandlers.ArduinoHandler,
// Manager.RaspberryHandlers.RaspberryHandler): they remember the last PWM value sent to each pin.
using System;
using System.Collections.Generic;

namespace Manager.ArduinoHandlers
{
    public static class ArduinoHandler
    {
        private static readonly Dictionary<int, int> pins = new Dictionary<int, int>();
        private static bool found, loaded;

        public static OperationResult Search()
        {
            found = true;
            return OperationResult.Ok();
        }

        public static OperationResult LoadHex()
        {
            if (!found) return OperationResult.Fail("Arduino not found.");
            loaded = true;
            return OperationResult.Ok();
        }

        public static OperationResult Send(List<Tuple<int, int>> pinPwm)
        {
            if (!loaded) return OperationResult.Fail("Arduino is not ready.");
            lock (pins)
                foreach (var p in pinPwm) pins[p.Item1] = p.Item2;
            return OperationResult.Ok();
        }
    }
}

namespace Manager.RaspberryHandlers
{
    public static class RaspberryHandler
    {
        private static readonly Dictionary<int, int> pins = new Dictionary<int, int>();

        public static OperationResult Send(List<Tuple<int, int>> pinPwm)
        {
            lock (pins)
                foreach (var p in pinPwm) pins[p.Item1] = p.Item2;
            return OperationResult.Ok();
        }
    }
}
