/*
 * Drives an Acom 2000 amplifier over a 1200-baud serial link and keeps the shared RadioState model
 * in step with it. A background loop started by the constructor watches RadioSetState for connect
 * and close requests and for dirty values, and turns button changes into null-terminated ASCII
 * commands. Connect opens the port, attaches com_DataReceived and starts PollingThread. Incoming
 * frames go from com_DataReceived through ProcessData to ProcessResponse, which updates the button
 * and slider values and flags them dirty. Both threads and the serial event share isRunning, com
 * and dataRecvd, and isRunning going false ends both loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace IXVALIN.Drivers.Amp {

  public class Acom2000 : IDisposable {
    private bool _disposed;

    // Protected implementation of Dispose pattern.
    protected virtual void Dispose(bool disposing) {
      // Repeated Dispose calls find _disposed already set and do nothing, so Disconnect runs at
      // most once from here.
      if( _disposed ) {
        return; // just get out of the way
      }

      if( disposing ) {
        // get rid of managed resources that call Dispose()
        Disconnect();
      }

      _disposed = true;
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Values read from the amplifier are written here and flagged dirty for the caller to pick up.
    /// </summary>
    private RadioData RadioState {
      get;
      set;
    }

    /// <summary>
    /// Values requested by the caller are read from here, and its connect and close flags drive the
    /// monitor loop.
    /// </summary>
    private RadioData RadioSetState {
      get;
      set;
    }

    private RadioConfig RadioConfig {
      get;
      set;
    }
    
    private ComPort com = null;
    private volatile bool isRunning = false;
    private bool _comEventAttached = false;
    
    private int comReadCount = 0;
    /// <summary>
    /// Sized to match the 256-byte limit passed to ReadTo, so a single read cannot run past it.
    /// </summary>
    private byte[] comReadBuffer = new byte[256];

    // Driver specific vars
    uint lastFreq = 0;
    /// <summary>
    /// Set by SetFrequency for frequencies outside the listed ham bands, and while set it forces
    /// any OPER request to send standby.
    /// </summary>
    bool outOfBand = false;

    private Thread pollRadio = null;
    /// <summary>
    /// Set by com_DataReceived and cleared by PollingThread, acting as a heartbeat between the two.
    /// </summary>
    private bool dataRecvd = false;
    /// <summary>
    /// Serialises WriteToAmp, so a command and its null terminator from one thread are never
    /// interleaved with another thread's write.
    /// </summary>
    private readonly object _pollSendLock = new object();

    public Acom2000(RadioConfig _config, RadioData _RadioState, RadioData _RadioSetState) {
      this.RadioConfig = _config;
      this.RadioState = _RadioState;
      this.RadioSetState = _RadioSetState;

      com = new ComPort();
      // isRunning must be true before MonitorForSetRequests starts, or its loop would exit at
      // once.
      isRunning = true;

      InitDriver();
      MonitorForSetRequests();
    }

    ~Acom2000() {
      Dispose(true);
    }

    private void InitDriver() {
      RadioState.id = "Acom";
      RadioState.version = "0.2";
      RadioState.radio = "Acom 2000";
      RadioState.frequency = "14300000";

      RadioState.buttons = "PWR,OPER";
      // The comma lists are split into dictionary keys set to "0", and the values are then set
      // explicitly.
      AddItemsToList(RadioState.buttons, RadioState.button);
      RadioState.button["PWR"] = "0";
      RadioState.button["OPER"] = "0";

      RadioState.dropdowns = "";

      RadioState.sliders = "PowerOut,VSWR";
      AddItemsToList(RadioState.sliders, RadioState.range);
      AddItemsToList(RadioState.sliders, RadioState.slider);
      // Range strings are stored as given, and their format is read by whoever consumes
      // RadioState.
      RadioState.range["PowerOut"] = "0,2400,0 W";
      RadioState.slider["PowerOut"] = "0";
      RadioState.range["VSWR"] = "0,99,0";
      RadioState.slider["VSWR"] = "0";
    }

    private void MonitorForSetRequests() {
      Thread thread = new Thread(
        new ThreadStart(() => {
          // Connect and close requests are handled before dirty values, and each is cleared before
          // it acts so it runs only once per request.
          while( isRunning ) {
            if( RadioSetState.connect ) {
              RadioSetState.connect = false;
              Connect();
            } else if( RadioSetState.close ) {
              RadioSetState.close = false;
              Disconnect();
            } else if(isRunning) {
              if( com != null && com.IsOpen && RadioSetState.IsDirty) {
                List<string> dirty = RadioSetState.GetDirty();
                for(int i=0; i<dirty.Count; i++) {
                  if(isRunning) {
                    if(com != null && com.IsOpen) {
                      if(dirty[i] == "frequency") {
                        if(SetFrequency(RadioSetState.frequency)) {
                        }
                      } else if(dirty[i] == "button") {
                        List<string> dirtyButtons = RadioSetState.GetDirtyButtons();
                        for(int d=0; d<dirtyButtons.Count; d++) {
                          SetButton(dirtyButtons[d], RadioSetState.button[dirtyButtons[d]]);
                          // A button request is copied into RadioState and flagged dirty right
                          // away, without waiting for the amplifier to confirm it, and later
                          // status frames may overwrite it.
                          RadioState.button[dirtyButtons[d]] = RadioSetState.button[dirtyButtons[d]];
                          RadioState.FlagDirtyButton(dirtyButtons[d]);
                        }
                      } else if(dirty[i] == "dropdown") {
                        List<string> dirtyDropdowns = RadioSetState.GetDirtyDropdowns();
                        for(int d=0; d<dirtyDropdowns.Count; d++) {
                          SetDropdown(dirtyDropdowns[d], RadioSetState.dropdown[dirtyDropdowns[d]]);
                        }
                      } else if(dirty[i] == "slider") {
                        List<string> dirtySliders = RadioSetState.GetDirtySliders();
                        for(int d=0; d<dirtySliders.Count; d++) {
                          SetSlider(dirtySliders[d], RadioSetState.slider[dirtySliders[d]]);
                        }
                      } else if(dirty[i] == "message") {
                        List<string> dirtyMessages = RadioSetState.GetDirtyMessages();
                        for(int d=0; d<dirtyMessages.Count; d++) {
                          SetMessage(dirtyMessages[d], RadioSetState.message[dirtyMessages[d]]);
                        }
                      }
                    }
                  }
                }
                // All dirty flags are cleared after one pass, including those for categories that
                // produce no command, such as sliders and messages.
                RadioSetState.ClearDirty();
              } else {
                // The 10 ms sleep keeps the loop from spinning while there is nothing to send.
                Thread.Sleep(10);
              }
            } else {
              break;
            }
          }
        })
      );

      thread.IsBackground = true;
      thread.Start();
    }

    private void AddItemsToList(string list, SortedList<string, string> addto) {
      for(int i = 0; i < RadioState.GetListCount(list); i++) {
        // Existing keys are skipped because SortedList.Add throws on a duplicate key, so repeated
        // calls or repeated list entries are harmless.
        if(!addto.ContainsKey(RadioState.GetItemByKey(list, i))) {
          addto.Add(RadioState.GetItemByKey(list, i), "0");
        }
      }
    }

    private void AddItemsToList(string list, SortedList<string, bool> addto) {
      for(int i = 0; i < RadioState.GetListCount(list); i++) {
        if(!addto.ContainsKey(RadioState.GetItemByKey(list, i))) {
          addto.Add(RadioState.GetItemByKey(list, i), false);
        }
      }
    }

    // Lifetime Methods

    private bool Connect() {
      // Returns false when the port is already open, and also when com is null, which is the case
      // after Disconnect.
      if( com == null || com.IsOpen ) return false;

      com.PortName = this.RadioConfig.SerialPort;
      com.BaudRate = 1200;
      com.Handshake = Handshake.None;
      com.Parity = Parity.None;
      com.DataBits = 8;
      com.StopBits = StopBits.One;
      com.ReadBufferSize = 4096;
      com.WriteBufferSize = 4096;
      com.ReadTimeout = 1000;
      com.WriteTimeout = 1000;
      com.Encoding = Encoding.ASCII;
      com.NewLine = "\r\n";

      try {
        if( !com.IsOpen ) com.Open();
      } catch(Exception e) {
        RadioState.FlagError("Serial Port Fatal Exception -> " + e.Message);
        return false;
      }

      // A threshold of 1 makes DataReceived fire as soon as any byte arrives.
      com.ReceivedBytesThreshold = 1;
      com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
      _comEventAttached = true;

      // Starting with dataRecvd true keeps the first polling tick from counting toward a timeout.
      dataRecvd = true;
      this.pollRadio = new Thread(new ThreadStart(this.PollingThread));
      pollRadio.Priority = ThreadPriority.Normal;
      pollRadio.IsBackground = true;
      pollRadio.Start();

      RadioState.isConnected = true;
      return true;
    }

    private void Disconnect() {
      if( isRunning ) {
        // Clearing isRunning ends the monitor loop, the polling loop and the read loop in
        // com_DataReceived.
        isRunning = false;

        // The 200 ms pause gives those loops time to see isRunning go false before the port is
        // closed under them.
        Thread.Sleep(200);

        if( com != null ) {
          if( _comEventAttached ) {
            _comEventAttached = false;
            com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
          }
          try {
          if( com != null && com.IsOpen ) com.Close();
          // com is set to null whether or not Close throws.
          com = null;
          } catch(Exception) {
            com = null;
          }
        }

        if( RadioState != null ) RadioState.isConnected = false;
      }
    }

    // Serial Data Monitor

    private void com_DataReceived(object sender, SerialDataReceivedEventArgs e) {
      try {
        while( isRunning && com != null &&com.IsOpen && com.BytesToRead > 0 ) {
          if( isRunning && com != null && com.IsOpen && com.BytesToRead > 0 ) {
            // ReadTo returns the count read, and the last byte it counts is left out of the length
            // passed to ProcessData.
            comReadCount = com.ReadTo(comReadBuffer, 0x00, 256, 200); // read till null or timeout
            if( comReadCount > 0 ) ProcessData(comReadBuffer, comReadCount-1);
          }
        }
      } catch(Exception) {
        RadioState.FlagError("Unable to read expected data from amplifier. Power Off?");
      }
      // Set even after a failed read, so an error is not also reported as a polling timeout.
      dataRecvd = true;
    }

    private bool ProcessData(byte[] data, int length) {
      // At least three bytes are needed because ProcessResponse dispatches on data[2].
      if( length > 2 ) {
        if(data[0] == 0x71 && data[1] == 0x41) { // 'qA'
          ProcessResponse(data, length);
          return true;
        } else if(data[0] == 0xff && data[1] == 0x41) {
          ProcessResponse(data, length);
          return true;
        } else {
          // Unrecognised frames are reported as hex and ASCII together for inspection.
          RadioState.FlagInfo("UNKNOWN: " + ComPort.ByteArrayToHexString(data.Take(length).ToArray()) + " - " + Encoding.ASCII.GetString(data, 0, length));
        }
        return false;
      }

      return false;
    }

    private void ProcessResponse(byte[] data, int length) {
      // The third byte selects the message. Status letters update PWR and OPER, while 'i' and 'z'
      // carry hex payloads that are decoded into power and VSWR.
      if( data[2] == 0x49 ) { // 'I'
      } else if( data[2] == 0x4c ) { // 'L'
        if( RadioState.button["PWR"] != "1" ) {
          RadioState.button["PWR"] = "1";
          RadioState.FlagDirtyButton("PWR");
        }
      } else if(data[2] == 0x53) { // 'S'
        if(RadioState.button["OPER"] != "0") {
          RadioState.button["OPER"] = "0";
          RadioState.FlagDirtyButton("OPER");
        }
      } else if(data[2] == 0x4F) { // 'O'
        if(RadioState.button["OPER"] != "1") {
          RadioState.button["OPER"] = "1";
          RadioState.FlagDirtyButton("OPER");
        }
      } else if(data[2] == 0x57) { // 'W'
        if(data[3] == 0x31) { // '1'
        }
      } else if(data[2] == 0x66) { // 'f'
        // For example, the payload "3:" decodes to "3A", giving byte 0x3A, which is 58.
        string val = DecodeASCIISymbolChars(Encoding.ASCII.GetString(data, 3, (length-3)));
        byte[] bvals = ComPort.HexStringToByteArray(val);
        int sq = bvals[0]*bvals[0] / 512;
      } else if(data[2] == 0x69) { // 'i'
        string val = DecodeASCIISymbolChars(Encoding.ASCII.GetString(data, 3, (length-3)));
        byte[] bvals = ComPort.HexStringToByteArray(val);
        // For example, a first byte of 0x40 (64) gives 64*64/16 = 256, stored as "256".
        int pwr = bvals[0]*bvals[0] / 16;
        if(RadioState.slider["PowerOut"] != pwr.ToString()) {
          RadioState.slider["PowerOut"] = pwr.ToString();
          RadioState.FlagDirtySlider("PowerOut");
        }
      } else if(data[2] == 0x7a) { // 'z'
        string val = DecodeASCIISymbolChars(Encoding.ASCII.GetString(data, 3, (length-3)));
        byte[] bvals = ComPort.HexStringToByteArray(val);
        if( val != "0000") {
          // For example, bytes 0x28 and 0x08 give (100+8)/(100-8) = 1.1739, which rounds to 1.17.
          double vswr = ((2.5 * (double)bvals[0]) + bvals[1]) / ((2.5 * (double)bvals[0]) - bvals[1]);
          if(RadioState.slider["VSWR"] != Math.Round(vswr, 2).ToString()) {
            RadioState.slider["VSWR"] = Math.Round(vswr, 2).ToString();
            RadioState.FlagDirtySlider("VSWR");
          }
        } else {
          if(RadioState.slider["VSWR"] != "0") {
            RadioState.slider["VSWR"] = "0";
            RadioState.FlagDirtySlider("VSWR");
          }
        }
      } else {
        RadioState.FlagInfo("READ: " + Encoding.ASCII.GetString(data, 2, (length-2)));
      }
    }

    private string DecodeASCIISymbolChars(string data) {
      // The amplifier sends the hex digits 10–15 as the ASCII characters just after '9' (':'
      // through '?'), and this maps them back to A–F so they can be parsed as hex.
      return data.Replace(":", "A").Replace(";", "B").Replace("<", "C").Replace("=", "D").Replace(">", "E").Replace("?", "F");
    }

    // Device Commands
    private bool SetFrequency(string data) {
      // Returns true for any parsable number, whether or not it is in band, and false only when
      // parsing fails.
      if(uint.TryParse(data, out uint freq)) {
        if(lastFreq != freq) {
          // The bounds are exclusive. For example, 14250000 is in band and is stored as 14250,
          // while 14000000 exactly counts as out of band.
          if((freq > 1800000 && freq < 2000000) || (freq > 3500000 && freq < 4000000)
            || (freq > 7000000 && freq < 7300000) || (freq > 10100000 && freq < 10150000)
            || (freq > 14000000 && freq < 14350000) || (freq > 18068000 && freq < 18168000)
            || (freq > 21000000 && freq < 21450000) || (freq > 24890000 && freq < 24990000)
            || (freq > 28000000 && freq < 29700000)) {
            outOfBand = false;
            freq /= 1000;
            lastFreq = freq;
          } else {
            outOfBand = true;
            // Going out of band puts the amplifier into standby at once.
            SetButton("OPER", "0");
          }
        }
        return true;
      }

      return false;
    }

    private bool SetButton(string item, string data) {
      switch(item) {
        case "PWR":
          RadioState.FlagInfo("PWR not implemented, yet...");
          return true;
        case "OPER":
          // "AqO" is sent only when OPER is requested and the frequency is in band. Otherwise
          // "AqS" is sent.
          if(Numeric.ToBool(data) && !outOfBand) WriteToAmp("AqO");
          else WriteToAmp("AqS"); // default to standby...
          return true;
      }

      return false;
    }

    private bool SetDropdown(string item, string data) {
      switch(item) {
        case "Mode":
          RadioState.FlagInfo("Mode is not implemented yet...");
          return true;
      }

      return false;
    }

    private bool SetSlider(string item, string data) {
      return false;
    }

    private bool SetMessage(string item, string data) {
      return false;
    }

    private void WriteToAmp(string data) {
      lock(_pollSendLock) {
        if( com != null && com.IsOpen) { 
          com.Write(data);

          byte[] terminate = new byte[1];
          // Each command ends with a single 0x00 byte, the same delimiter the receive side reads
          // up to.
          com.Write(terminate, 0x00, 1); // terminate with a null
        }
      }
    }

    private void PollingThread() {
      int pollIndex = 0;
      int pollTimeout = 0;

      // The loop ticks every 500 ms until the driver stops or RadioState reports disconnected.
      while(isRunning && RadioState != null && RadioState.isConnected) {
        if(dataRecvd) {
          if(com != null) {
            if(com.IsOpen) {
              dataRecvd = false;
            }
          }
        } else {
          // pollTimeout is not reset when data arrives, so the fourth tick without data since the
          // last report raises the message, after about two seconds if those ticks are
          // consecutive.
          pollTimeout++;
          if(pollTimeout > 3) {
            pollTimeout = 0;
            // Setting dataRecvd true here restarts the cycle, so the message repeats about every
            // two seconds while the amplifier stays silent.
            dataRecvd = true;
            RadioState.FlagInfo("Polling timeout. Power Off?");
          }
        }

        Thread.Sleep(500);
      }
    }

    private int PollIndex(int pollIndex) {
      // Every case sends the same "AqW7" request and differs only in the next index it returns.
      // Starting from 0, the index climbs to 20 and then alternates between 19 and 20, and any
      // value above 28 or below 0 returns 1.
      switch(pollIndex) {
        case 0:
          WriteToAmp("AqW7"); // sq,pwr,swr
          return pollIndex+1;
        case 1:
        case 2:
        case 3:
        case 4:
        case 5:
        case 6:
        case 7:
        case 8:
        case 9:
        case 10:
        case 11:
        case 12:
        case 13:
        case 14:
        case 15:
        case 16:
        case 17:
        case 18:
        case 19:
          WriteToAmp("AqW7"); // sq,pwr,swr
          return pollIndex+1;
        case 20:
        case 21:
        case 22:
        case 23:
        case 24:
        case 25:
        case 26:
        case 27:
        case 28:
          WriteToAmp("AqW7"); // sq,pwr,swr
          return 19;
        default:
          WriteToAmp("AqW7"); // sq,pwr,swr
          return 1;
      }
    }

  }
}
