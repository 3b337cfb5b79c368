/*
 * Polls a Kenwood radio by sending one group of semicolon-terminated CAT queries per Poll call and
 * handles the serial replies. Poll picks its group by switching on the shared counter iPoll and
 * increments it on every exit. The first pass marks every RadioState category and item dirty, and
 * the default branch restarts the cycle. com_DataReceived reads replies up to each ';' and hands
 * them to ParseCommand, which is expected to update the RadioState values that later cases branch
 * on, such as the Mode dropdown.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace IXVALIN
{
  public partial class Kenwood : IDisposable
  {
    /// <summary>
    /// Each call runs exactly one case and then increments iPoll, so a full cycle needs one call
    /// per numbered case plus one for the default branch.
    /// </summary>
    private void Poll()
    {
      // We currently don't support multiple commands being sent at the same time, so we use a counter and step though them a few at a time.
      switch(iPoll)
      {
        // Poll initial state
        case 0:
          RadioState.FlagInfo("Kenwood Driver v" + RadioState.version + " by AB0CDE");
          RadioState.FlagDirty("id");
          RadioState.FlagDirty("version");
          RadioState.FlagDirty("context");
          RadioState.FlagDirty("radio");
          RadioState.FlagDirty("buttons");
          RadioState.FlagDirty("dropdowns");
          RadioState.FlagDirty("sliders");
          RadioState.FlagDirty("messages");
          RadioState.FlagDirty("statuses");
          RadioState.FlagDirty("frequency");

          // default values.
          for (int a = 0; a < RadioState.GetListCount(RadioState.buttons); a++)
          {
            // Every button, dropdown, slider, status and message key is flagged individually, so
            // each item is sent out once with its current value even before the radio has
            // answered.
            string key = RadioState.GetButtonByKey(a);
            RadioState.FlagDirtyButton(key);
          }

          for (int a = 0; a < RadioState.GetListCount(RadioState.dropdowns); a++)
          {
            string key = RadioState.GetDropdownByKey(a);
            RadioState.FlagDirtyDropdown(key);
          }

          for (int a = 0; a < RadioState.GetListCount(RadioState.sliders); a++)
          {
            string key = RadioState.GetSliderByKey(a);
            // Each slider starts at the first entry of its own range, and its range is flagged
            // too.
            RadioState.slider[key] = RadioState.GetItemByKey(RadioState.range[key], 0);
            RadioState.FlagDirtySlider(key);
            RadioState.FlagDirtyRange(key);
          }

          for (int a = 0; a < RadioState.GetListCount(RadioState.statuses); a++)
          {
            string key = RadioState.GetStatusByKey(a);
            RadioState.FlagDirtyStatus(key);
          }

          for (int a = 0; a < RadioState.GetListCount(RadioState.messages); a++)
          {
	    string key = RadioState.GetMessageByKey(a);
            RadioState.FlagDirtyMessage(key);
          }

          // Initial poll

          if (RadioState.button.ContainsKey("Split")) {
            // Only radios with a Split button get this command, and the cached _currFR and _currFT
            // values are set to "0" to match the values just sent.
            myComSend("FT0;FR0;", false);
            _currFR = "0";
            _currFT = "0";
          }

          myComSend("FA;", true);
          break;
        case 1:
          myComSend("FA;", true);
          myComSend("FB;", true);
          break;
        case 2:
          // The TS-450 is sent a plain SM; while every other model gets SM0;, and the TS-2000 is
          // also asked for SM1;.
          if(RadioState.radio != "TS-450")
            myComSend("SM0;", true);
          else
            myComSend("SM;", true);
          switch(RadioState.radio)
          {
            case "TS-2000":
              myComSend("SM1;", true);
              break;
          }
          // RM; is only queried while transmitting, meaning the TX button reads "1", and only on
          // models that have a Tx Meter dropdown.
          if(RadioState.dropdown.ContainsKey("Tx Meter"))
          {
            if(RadioState.button["TX"] == "1")
              myComSend("RM;", true);
          }
          break;
        case 3:
          if (RadioState.radio != "TS-450")
            myComSend("MD;", true);
          else
            myComSend("SM;", true);
          // FW; and IS; are queried in CW modes or on the TS-870. In other modes only the TS-480
          // is asked for IS;.
          if (RadioState.dropdown["Mode"].Contains("CW") || RadioState.radio == "TS-870")
          {
            myComSend("FW;", true);
            myComSend("IS;", true);
          }
          else
          {
            switch (RadioState.radio)
            {
              case "TS-480":
                myComSend("IS;", true);
                break;
            }
          }
          break;
        case 4:
          myComSend("IF;", true);
          myComSend("KS;", true);
          // MG; is only sent when a Mic Gain slider exists, so models without one never receive
          // it.
          if (RadioState.slider.ContainsKey("Mic Gain"))
            myComSend("MG;", true);
          break;
        case 5:
          myComSend("VX;", true);
          // SH; and SL; are sent unless the mode is CW on a model other than the TS-850. The
          // TS-950 always gets them. For example, a TS-2000 in CW skips them, while a TS-850 in CW
          // sends both.
          if (!(RadioState.dropdown["Mode"].Contains("CW") && RadioState.radio != "TS-850") || RadioState.radio == "TS-950")
          {
            myComSend("SH;", true);
            myComSend("SL;", true);
          }
          break;
        case 6:
	      myComSend("AC;", true);
          myComSend("SM;", true);
          break;
        case 7:
          myComSend("AG0;", true);
          switch(RadioState.radio)
          {
            case "TS-2000":
              myComSend("AG1;", true);
              break;
          }
          myComSend("SM;", true);
          break;
        case 8:
          myComSend("PC;", true);
          myComSend("SM;", true);
          break;
        case 9:
          myComSend("RG;", true);
          // CT; and TO; are only queried in FM modes. In other modes the step sends SM; instead.
          if (RadioState.dropdown["Mode"].Contains("FM"))
          {
            myComSend("CT;", true);
            myComSend("TO;", true);
          }
          else
          {
            myComSend("SM;", true);
          }
          break;
        case 10:
          myComSend("SQ0;", true);
          switch (RadioState.radio)
          {
            case "TS-2000":
              myComSend("SQ1;", true);
              break;
          }
          myComSend("AN;", true);
          myComSend("SM;", true);
          break;
        case 11:
          myComSend("PA;", true);
          myComSend("RA;", true);
          myComSend("SM;", true);
          break;
        case 12:
          myComSend("FR;", true);
          myComSend("FT;", true);
          myComSend("LK;", true);
          break;
        case 13:
          // GT; is skipped in FM modes. A TS-590 is asked for GC; when its AGC dropdown reads
          // "Off" and GT; otherwise, and it is asked for neither if it has no AGC dropdown.
          if (!RadioState.dropdown["Mode"].Contains("FM"))
          {
            switch (RadioState.radio)
            {
              case "TS-590":
                if (RadioState.dropdown.ContainsKey("AGC"))
                {
                  if (RadioState.dropdown["AGC"] == "Off")
                    myComSend("GC;", true);
                  else
                    myComSend("GT;", true);
                }
                break;
              default:
                myComSend("GT;", true);
                break;
            }
          }
          myComSend("SM;", false);
          switch (RadioState.radio)
          {
            case "TS-590":
            case "TS-2000":
            case "TS-870":
              myComSend("NT;", true);
              break;
          }
          break;
        case 14:
          // In FM modes CN; and TN; are sent together in one write.
          if (RadioState.dropdown["Mode"].Contains("FM"))
          {
            myComSend("CN;TN;", true);
          }
          myComSend("SM;", true);
          if (RadioState.button.ContainsKey("Data"))
            myComSend("DA;", true);
          break;
        case 15:
          if (RadioState.buttons.Contains("Proc"))
            myComSend("PR;", true);
          if (RadioState.sliders.Contains("Proc In") && RadioState.sliders.Contains("Proc Out"))
            myComSend("PL;", true);
          myComSend("SM;", true);
          break;
        case 16:
          // Only one of MX;, FL; or SM; is sent, in that order of preference, based on whether the
          // AIP button or the Filter dropdown exists.
          if (RadioState.buttons.Contains("AIP"))
            myComSend("MX;", true);
          else if (RadioState.dropdown.ContainsKey("Filter"))
            myComSend("FL;", true);
          else
            myComSend("SM;", true);
	  break;
        case 17:
          if (RadioState.radio == "TS-450" || RadioState.radio == "TS-850" || RadioState.radio == "TS-950")
            myComSend("SM;", true);
          if(RadioState.buttons.Contains("NR"))
            myComSend("NR;", true);
          if(RadioState.sliders.Contains("NR Level"))
            myComSend("RL;", true);
          if(RadioState.buttons.Contains("NB"))
            myComSend("NB;", true);
          if(RadioState.buttons.Contains("BC"))
            myComSend("BC;", true);
          break;
        case 18:
          // The set of EX menu reads depends on the model, and for the TS-590 also on is590SG.
          // Models not listed fall back to SM;.
          switch(RadioState.radio)
          {
            case "TS-480":
              myComSend("EX0180000;", true);
              myComSend("EX0190000;", true);
              myComSend("EX0280000;", true);
              break;
            case "TS-590":
              if (!is590SG)
              {
                myComSend("EX0300000;", true);
                myComSend("EX0310000;", true);
                myComSend("EX0530000;", true);
              }
              else
              {
                myComSend("EX0360000;", true);
                myComSend("EX0370000;", true);
                myComSend("EX0590000;", true);
              }
              break;
            case "TS-2000":
              myComSend("EX0200000;", true);
              myComSend("EX0210000;", true);
              myComSend("EX0280100;", true);
              myComSend("EX0180000;", true);
              break;
            default:
              myComSend("SM;", false);
              break;
          }
          break;
        default:

          // Resetting to 0 here is followed by the increment at the end, so the next call runs
          // case 1. This means the initial-state case 0 runs only when iPoll is 0 on entry.
          iPoll = 0;
          // One more since we don't always read this value from kenwood directly.
          myComSend("AI;", true);

          // The ready message is raised once, after the first complete cycle. A radio value
          // starting with "ID" gets the generic message that includes that value.
          if(_initialPoll)
          {
            if (!RadioState.radio.StartsWith("ID"))
            {
                RadioState.FlagInfo(RadioState.radio + " Ready");
            }
            else
            {
                RadioState.FlagInfo("Generic Kenwood Ready\n\nPlease request support for radio id (" + RadioState.radio + ") in our forums. http://forums.example/");
            }
             _initialPoll = false;
          }

          // Clear the fault message every so often.
          if(RadioState.message.ContainsKey("Faults"))
          {
            if(RadioState.message["Faults"].Length > 0)
            {
              // The check runs before the increment. Starting from 0 with a non-empty fault, the
              // count becomes 1, 2 and 3 over three cycles, and the fourth cycle clears the
              // message. The count is then left at 1, not 0.
              if(_faultCount > 2)
              {
                RadioState.message["Faults"] = "";
                RadioState.FlagDirtyMessage("Faults");
                _faultCount = 0;
              }
              _faultCount++;
            }
          }
          break;
      }
      iPoll++;
    }

    /// <summary>
    /// Runs on the serial port's data-received event. It only reads while the driver is running and
    /// a port object exists.
    /// </summary>
    private void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (isRunning && com != null)
        {
            try
            {
                // Each pass reads a single reply terminated by ';', repeating until no bytes
                // remain, the port closes, or the driver stops or is disposed.
                while (isRunning && com != null && com.IsOpen && !_disposed && com.BytesToRead > 0)
                {
                    if (com != null)
                    {
                        try
                        {
                            // A timeout is reported through FlagInfo and the loop keeps going. Any
                            // other exception leaves the loop through the outer catch and is
                            // discarded.
                            ParseCommand(myComReadTo(";"));
                        }
                        catch (TimeoutException)
                        {
                            RadioState.FlagInfo("Serial Port Timeout.");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // This flag is set whether the loop ended normally or through an exception.
            dataRecvd = true;
        }
    }
  }
}
