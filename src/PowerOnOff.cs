using System;

namespace IXVALIN {
    internal class PowerOnOff {
        private bool _isPoweredOn = false;

        /// <summary>
        /// True if radio is connected and on.
        /// </summary>
        public bool IsPoweredOn {
            get {
                return _isPoweredOn;
            }
        }

        /// <summary>
        /// Toggles radio power.
        /// </summary>
        /// <param name="serial">ComPort object</param>
        /// <param name="momentarySwitchSleepMilliseconds">positive int</param>
        /// <returns>true if successful</returns>
        public Boolean SetPowerOn(ComPort _port, int momentarySwitchSleepMilliseconds) {
            if (_port != null) {
                try {
                    _isPoweredOn = true;
                    // RTS is raised to switch the radio on. With a positive delay it is held that
                    // long and then dropped, acting as a momentary button press. With zero or
                    // less, RTS stays raised.
                    _port.RtsEnable = true;

                    if (momentarySwitchSleepMilliseconds > 0) {
                        // Blocks the calling thread for the whole delay.
                        System.Threading.Thread.Sleep(momentarySwitchSleepMilliseconds);
                        _port.RtsEnable = false;
                    }

                    return true;
                } catch (Exception) {
                    return false;
                }
            } else
                return false;
        }

        /// <summary>
        /// Toggles radio power.
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        public Boolean SetPowerOff(ComPort _port, string command = "PS0;") {
            if (_port != null) {
                _isPoweredOn = false;

                return _port.Send(command);
            } else
                return false;
        }

    }
}
