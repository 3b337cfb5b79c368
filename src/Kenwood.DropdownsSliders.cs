/*
 * Turns dropdown choices and slider positions from the user interface into Kenwood command strings
 * and passes each one to myComSend. Most methods branch on RadioState.radio, the model name, and
 * on the current mode in RadioState.dropdown["Mode"], because command letters, parameter widths
 * and allowed values differ between models and modes. When a setting does not apply in the current
 * mode, the method sends nothing, writes a text to RadioState.message["Faults"] and calls
 * FlagDirtyMessage. Slider values are passed through RoundToScale with a table of allowed steps
 * and then zero-padded. Some setters follow the set command with the bare command after a 100 ms
 * pause on the calling thread.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace IXVALIN
{
  public partial class Kenwood : IDisposable
  {
    #region Run Time methods

    #region Set Dpdw ...

    /// <summary>
    /// Maps an AGC label to a command, but only when the mode name does not contain "FM". Each
    /// model has its own label set, and a label that model does not list sends nothing.
    /// </summary>
    private void SetDpdwAGC(string data)
    {
      // Contains is used, so any mode name with "FM" in it is rejected, not just "FM" itself.
      if (!(RadioState.dropdown["Mode"].Contains("FM")))
      {
        switch (RadioState.radio)
        {
          #region TS-2000
          // The TS-2000 takes a three-digit GT value for each label. For example "Normal (SSB)"
          // sends "GT007;".
          case "TS-2000":
            switch (data)
            {
              case "Off":
                myComSend("GT000;", false);
                break;
              case "Slow (AM)":
                myComSend("GT005;", false);
                break;
              case "Normal (SSB)":
                myComSend("GT007;", false);
                break;
              case "Faster (FSK)":
                myComSend("GT014;", false);
                break;
              case "Fast (CW)":
                myComSend("GT012;", false);
                break;
              case "Ultra Fast":
                myComSend("GT020;", false);
                break;
              case "Ultra Slow":
                myComSend("GT001;", false);
                break;
            }
            break;
          #endregion
          #region TS-590
          // The TS-590 uses GC instead of GT. Slow and Fast first send GC3 and then the chosen
          // speed in the same string, so "Slow" sends "GC3;GC1;".
          case "TS-590":
            switch (data)
            {
              case "Off":
                myComSend("GC0;", false);
                break;
              case "Slow":
                myComSend("GC3;GC1;", false);
                break;
              case "Fast":
                myComSend("GC3;GC2;", false);
                break;
            }
            break;
          #endregion
          #region Others
          // Models not listed above take GT with only three steps, "Off", "Fast" and "Slow",
          // mapped to 000, 001 and 002.
          default:
            switch (data)
            {
              case "Off":
                myComSend("GT000;", false);
                break;
              case "Fast":
                myComSend("GT001;", false);
                break;
              case "Slow":
                myComSend("GT002;", false);
                break;
            }
            break;
          #endregion
        }
      }
      else
      {
        // Stored under the "Faults" key and flagged dirty so the message shows up in the display.
        RadioState.message["Faults"] = "AGG N/A in FM";
        RadioState.FlagDirtyMessage("Faults");
      }
    }

    /// <summary>
    /// Sets a CTCSS tone from its display text. This runs only in an FM mode, and only when
    /// RadioState has the "CTCSS" list and the "TSQL" and "TEN" buttons. The two buttons decide
    /// which commands get the tone number.
    /// </summary>
    private void SetDpdwPLTone(string data)
    {
      if ((RadioState.dropdown["Mode"].Contains("FM")) && (RadioState.list.ContainsKey("CTCSS")) && (RadioState.button.ContainsKey("TSQL")) && (RadioState.button.ContainsKey("TEN")))
      {
        // KeyFrom looks up the key of data in the comma-separated CTCSS list held in
        // RadioState.list. That key is used as the tone number.
        int index = CommaSeparatedValues.KeyFrom(RadioState.list["CTCSS"], data);
        // The TS-2000 numbers its tones one higher than the list key. For example, key 7 becomes 8
        // and is sent as "TN08;".
        switch (RadioState.radio)
        {
          case "TS-2000":
            index++;
            break;
        }
        // The tone number is left-padded to two digits, so 3 becomes "03".
        string sIndex = index.ToString();
        while (sIndex.Length < 2) sIndex = "0" + sIndex;
        // With tone squelch on ("TSQL" is "1"), the number goes to both TN and CN, so encode and
        // squelch use the same tone.
        if (RadioState.button["TSQL"] == "1")
        {
          myComSend("TN" + sIndex + ";", false);
          myComSend("CN" + sIndex + ";", false);
        }
        else if (RadioState.button["TEN"] == "1")
        {
          // With only tone encode on, only TN is set.
          myComSend("TN" + sIndex + ";", false);
        }
        else
        {
          // With neither button on, encoding is switched on first, with TO2 on the TS-2000 and TO1
          // on other models, and then TN is sent.
          switch (RadioState.radio)
          {
            case "TS-2000":
              myComSend("TO2;", false);
              break;
            default:
              myComSend("TO1;", false);
              break;
          }
          myComSend("TN" + sIndex + ";", false);
        }
      }
      else
      {
        RadioState.message["Faults"] = "CTCSS N/A in " + RadioState.dropdown["Mode"];
        RadioState.FlagDirtyMessage("Faults");
      }
    }
    /// <summary>
    /// Picks the transmit meter. "SWR", "Comp" and "ALC" map to RM1, RM2 and RM3, and any other
    /// text sends nothing.
    /// </summary>
    private void SetDpdwTxMeter(string Data)
    {
      switch (Data)
      {
        case "SWR":
          myComSend("RM1;", false);
          break;
        case "Comp":
          myComSend("RM2;", false);
          break;
        case "ALC":
          myComSend("RM3;", false);
          break;
      }
    }
    /// <summary>
    /// Sets the repeater offset direction: "Simplex" sends OS0, "Plus" OS1 and "Minus" OS2. Unknown
    /// text sends nothing.
    /// </summary>
    private void SetDpdwRepeaterShift(string Data)
    {
      switch (Data)
      {
        case "Plus":
          myComSend("OS1;", false);
          break;
        case "Simplex":
          myComSend("OS0;", false);
          break;
        case "Minus":
          myComSend("OS2;", false);
          break;
      }
    }
    /// <summary>
    /// Picks a receive filter. Only the TS-590 and the TS-850/TS-950 branch are handled, and other
    /// models send nothing.
    /// </summary>
    private void SetDpdwRxFilter(string Data)
    {
      switch (RadioState.radio)
      {
        #region TS-590
        case "TS-590":
          switch (Data)
          {
            case "Filter A":
              myComSend("FL1;", false);
              break;
            case "Filter B":
              myComSend("FL2;", false);
              break;
          }
          break;
        #endregion
        #region TS-850 and TS-950
        // The TS-850 and TS-950 take FL with two three-digit fields. Each label maps to one fixed
        // pair, for example "SSB" sends "FL007007;".
        case "TS-850":
        case "TS-950":
          switch (Data)
          {
            case "AM":
              myComSend("FL003002;", false);
              break;
            case "AM Nar":
              myComSend("FL005005;", false);
              break;
            case "CW":
              myComSend("FL009007;", false);
              break;
            case "CW Nar":
              myComSend("FL010009;", false);
              break;
            case "FM Nar":
              myComSend("FL002003;", false);
              break;
            case "FM Wide":
              myComSend("FL002002;", false);
              break;
            case "SSB":
              myComSend("FL007007;", false);
              break;
          }
          break;
        #endregion
      }
    }
    /// <summary>
    /// Recalls quick memory channels. "CH0" to "CH9" send QR10 to QR19.
    /// </summary>
    private void SetDpdwQuickMemory(string Data)
    {
      switch (Data)
      {
        case "CH0":
          myComSend("QR10;", false);
          break;
        case "CH1":
          myComSend("QR11;", false);
          break;
        case "CH2":
          myComSend("QR12;", false);
          break;
        case "CH3":
          myComSend("QR13;", false);
          break;
        case "CH4":
          myComSend("QR14;", false);
          break;
        case "CH5":
          myComSend("QR15;", false);
          break;
        case "CH6":
          myComSend("QR16;", false);
          break;
        case "CH7":
          myComSend("QR17;", false);
          break;
        case "CH8":
          myComSend("QR18;", false);
          break;
        case "CH9":
          myComSend("QR19;", false);
          break;
        // Any text other than CH0 to CH9 sends "QR00;".
        default:
          myComSend("QR00;", false);
          break;
      }
    }
    /// <summary>
    /// Sets the transmit equalizer through an EX menu command. The menu number depends on the
    /// model. The last character is eqLevel, a one-digit preset number.
    /// </summary>
    private void SetDpdwTxEQ(string Data)
    {
    	string eqLevel = "";
      switch (RadioState.radio)
      {
        #region TS-2000
        case "TS-2000":
          switch (Data)
          {
            case "Off":
              eqLevel = "0";
              break;
            case "H Boost":
              eqLevel = "1";
              break;
            case "F Pass":
              eqLevel = "2";
              break;
            case "B Boost":
              eqLevel = "3";
              break;
            case "Conv":
              eqLevel = "4";
              break;
            case "User":
              eqLevel = "5";
              break;
            default:
              eqLevel = "0";
              break;
          }
          // The TS-2000 numbers its presets 0 to 5. Here "F Pass" is 2, which differs from the
          // TS-480/590 table below.
          myComSend("EX0210000" + eqLevel + ";", false);
          break;
        #endregion
        #region TS-480 and TS-590
        case "TS-480":
        case "TS-590":
          switch (Data)
          {
            case "Off":
              eqLevel = "0";
              break;
            case "H Boost1":
              eqLevel = "1";
              break;
            case "H Boost2":
              eqLevel = "2";
              break;
            case "B Boost1":
              eqLevel = "4";
              break;
            case "B Boost2":
              eqLevel = "5";
              break;
            case "Conv":
              eqLevel = "6";
              break;
            case "F Pass":
              eqLevel = "3";
              break;
            case "User":
              eqLevel = "7";
              break;
            default:
              eqLevel = "0";
              break;
          }
          // The TS-480 and TS-590 share the label table but not the menu prefix. The TS-590 prefix
          // also depends on is590SG, so that flag must be set before this runs. For example "Conv"
          // on a TS-480 sends "EX01900006;".
          if (RadioState.radio == "TS-480") myComSend("EX0190000" + eqLevel + ";", false);
          else if ((RadioState.radio == "TS-590") && (!is590SG)) myComSend("EX0300000" + eqLevel + ";", false);
          else if ((RadioState.radio == "TS-590") && (is590SG)) myComSend("EX0360000" + eqLevel + ";", false);
          break;
        #endregion
      }
    }
    /// <summary>
    /// Receive counterpart of SetDpdwTxEQ, with the same label tables but different EX menu
    /// prefixes. Unknown labels fall back to "0", and models other than TS-2000, TS-480 and TS-590
    /// send nothing.
    /// </summary>
    private void SetDpdwRxEQ(string Data)
    {
    	string eqLevel = "";
      switch (RadioState.radio)
      {
        #region TS-2000
        case "TS-2000":
          switch (Data)
          {
            case "Off":
              eqLevel = "0";
              break;
            case "H Boost":
              eqLevel = "1";
              break;
            case "F Pass":
              eqLevel = "2";
              break;
            case "B Boost":
              eqLevel = "3";
              break;
            case "Conv":
              eqLevel = "4";
              break;
            case "User":
              eqLevel = "5";
              break;
            default:
              eqLevel = "0";
              break;
          }
          myComSend("EX0200000" + eqLevel + ";", false);
          break;
        #endregion
        #region TS-480 and TS-590
        case "TS-480":
        case "TS-590":
          switch (Data)
          {
            case "Off":
              eqLevel = "0";
              break;
            case "H Boost1":
              eqLevel = "1";
              break;
            case "H Boost2":
              eqLevel = "2";
              break;
            case "B Boost1":
              eqLevel = "4";
              break;
            case "B Boost2":
              eqLevel = "5";
              break;
            case "Conv":
              eqLevel = "6";
              break;
            case "F Pass":
              eqLevel = "3";
              break;
            case "User":
              eqLevel = "7";
              break;
            default:
              eqLevel = "0";
              break;
          }
          // As in the transmit version, is590SG picks between the two TS-590 menu prefixes.
          if (RadioState.radio == "TS-480") myComSend("EX0180000" + eqLevel + ";", false);
          else if ((RadioState.radio == "TS-590") && (!is590SG)) myComSend("EX0310000" + eqLevel + ";", false);
          else if ((RadioState.radio == "TS-590") && (is590SG)) myComSend("EX0370000" + eqLevel + ";", false);
          break;
        #endregion
      }
    }

    #endregion

    #region Set Sldr ...
    /// <summary>
    /// Only SSB and AM are accepted. "SB" matches mode names such as USB and LSB. The slider value
    /// goes through RoundToScale with a step table for the mode and is sent with FW as four digits.
    /// </summary>
    private void SetSldrLowCut(int data)
    {
      if (RadioState.dropdown["Mode"].Contains("SB") || RadioState.dropdown["Mode"].Contains("AM") )
      {
        // The SSB check comes first, so a mode name containing both "SB" and "AM" uses the SSB
        // table.
        if (RadioState.dropdown["Mode"].Contains("SB")) data = RoundToScale(new int[] { 0, 5, 10, 20, 40, 60, 80, 100 }, data);
        else if (RadioState.dropdown["Mode"].Contains("AM")) data = RoundToScale(new int[] { 0, 10, 20, 50 }, data);
        string sData = data.ToString();
        // PadLeft(4) turns a stepped value of 60 into "FW0060;".
        myComSend("FW" + sData.PadLeft(4, '0') + ";", false);
        // Sleep blocks the calling thread for 100 ms before the bare "FW;" is sent, so the two
        // commands go out in that order with a gap between them.
        System.Threading.Thread.Sleep(100);
        myComSend("FW;", false);
      }
      else
      {
        RadioState.message["Faults"] = "Low Cut N/A in " + RadioState.dropdown["Mode"];
        RadioState.FlagDirtyMessage("Faults");
      }
    }

    /// <summary>
    /// Same structure as SetSldrLowCut, but it uses IS with a "+" sign and tables in hertz. For
    /// example 2400 in SSB sends "IS+2400;" and then, after 100 ms, "IS;".
    /// </summary>
    private void SetSldrHighCut(int data)
    {
      if (RadioState.dropdown["Mode"].Contains("SB") || RadioState.dropdown["Mode"].Contains("AM"))
      {
        if (RadioState.dropdown["Mode"].Contains("SB")) data = RoundToScale(new int[] { 1400, 1600, 1800, 2000, 2200, 2400, 2600, 2800, 3000, 3400, 4600, 6000 }, data);
        else if (RadioState.dropdown["Mode"].Contains("AM")) data = RoundToScale(new int[] { 2500, 3000, 4000, 5000, 6000, 7000 }, data);
        string sData = data.ToString();
        myComSend("IS+" + sData.PadLeft(4, '0') + ";", false);
        System.Threading.Thread.Sleep(100);
        myComSend("IS;", false);
      }
      else
      {
        RadioState.message["Faults"] = "High Cut N/A in " + RadioState.dropdown["Mode"];
        RadioState.FlagDirtyMessage("Faults");
      }
    }
    
    /// <summary>
    /// Covers the modes that SetSldrLowCut rejects, so any mode without "SB" or "AM". The value is
    /// sent with the same FW and pause pattern.
    /// </summary>
    private void SetSldrFltrWidth(int data)
    {
      if (!(RadioState.dropdown["Mode"].Contains("SB") || RadioState.dropdown["Mode"].Contains("AM") ))
      {

        // CW and FM need an exact mode name, while FSK needs only a substring. A mode that matches
        // none of the three is sent with no stepping at all.
        if (RadioState.dropdown["Mode"] == "CW") data = RoundToScale(new int[] { 5, 10, 20, 40, 60, 100 }, data);
        else if (RadioState.dropdown["Mode"].Contains("FSK")) data = RoundToScale(new int[] { 25, 50, 100, 150 }, data);
        else if (RadioState.dropdown["Mode"] == "FM") data = RoundToScale(new int[] { 500, 600, 800, 1000, 1200, 1400 }, data);
        string sData = data.ToString();
        myComSend("FW" + sData.PadLeft(4, '0') + ";", false);
        System.Threading.Thread.Sleep(100);
        myComSend("FW;", false);
      }
      else
      {
        RadioState.message["Faults"] = "Fltr Width N/A in " + RadioState.dropdown["Mode"];
        RadioState.FlagDirtyMessage("Faults");
      }
    }

    /// <summary>
    /// Only modes containing "CW" are accepted. The value is stepped to 400–1000 in 50 Hz steps and
    /// sent as "IS+" plus four digits, followed by the bare "IS;".
    /// </summary>
    private void SetSldrIfShift(int data)
    {
      if (RadioState.dropdown["Mode"].Contains("CW"))
      {
        data = RoundToScale(new int[]{400, 450, 500, 550, 600, 650, 700, 750, 800, 850, 900, 950, 1000}, data);
        string sData = data.ToString();
        myComSend("IS+" + sData.PadLeft(4, '0') + ";", false);
        System.Threading.Thread.Sleep(100);
        myComSend("IS;", false);
      }
      else 
      {
        RadioState.message["Faults"] = "IF Shift N/A in "+RadioState.dropdown["Mode"];
        RadioState.FlagDirtyMessage("Faults");
      }
    }
    
    /// <summary>
    /// Values outside 0–5000 are not set. Instead the bare query commands for the current mode are
    /// sent: FW for CW or FSK, and SL and SH for other modes.
    /// </summary>
    private void SetSldrFilterWidth(int data)
    {
      if (data >= 0 && data <= 5000)
      {
        if (RadioState.dropdown["Mode"].Contains("CW"))
        {
          switch (RadioState.radio)
          {
            case "TS-590":
              // The TS-590 table adds 250, 1500 and 2500 to the CW steps that other models get.
              data = RoundToScale(new int[]{50, 80, 100, 150, 200, 250, 300, 400, 500, 600, 1000, 1500, 2000, 2500}, data);
              break;
            default:
              data = RoundToScale(new int[]{50, 80, 100, 150, 200, 300, 400, 500, 600, 1000, 2000}, data);
              break;
          }
        }
        else if (RadioState.dropdown["Mode"].Contains("FSK")) 
        {
          data = RoundToScale(new int[]{250, 500, 1000, 1500}, data);
        }
        else
        {
          RadioState.message["Faults"] = "CW Filter Width N/A in "+RadioState.dropdown["Mode"];
          RadioState.FlagDirtyMessage("Faults");
          return;
        }
        // This padding has the same effect as PadLeft(4, '0'), so a stepped value of 500 becomes
        // "FW0500;".
        string sData = data.ToString();
        while (sData.Length < 4) sData = "0" + sData;
        myComSend("FW" + sData + ";", false);
        System.Threading.Thread.Sleep(100);
        myComSend("FW;", false);
      }
      else
      {
        // This branch runs only for out-of-range input and sends no value.
        if (RadioState.dropdown["Mode"].Contains("CW") || RadioState.dropdown["Mode"].Contains("FSK")) myComSend("FW;", false);
        else myComSend("SL;SH;", false);
      }
    }

    /// <summary>
    /// Sends a shift with IS only for inputs between 0 and 2600. Input outside that range sends
    /// nothing and records no fault.
    /// </summary>
    private void SetSldrFCShift(int data)
    {
      if (data >= 0 && data <= 2600)
      {
        #region Generate strings
        string temp;
        switch (RadioState.radio)
        {
          case "TS-480":
            // On the TS-480 the slider is centred on 1500. The absolute offset becomes the four
            // digits and its sign is sent separately below. For example 1200 gives "0300" and then
            // "IS-0300;".
            temp = ((data - 1500).ToString().TrimStart(new char[] { '-' }));
            break;
          default:
            if (RadioState.dropdown["Mode"].Contains("CW"))
            {
              temp = data.ToString();
            }
            else
            {
              RadioState.message["Faults"] = "FC Shift N/A in "+RadioState.dropdown["Mode"];
              RadioState.FlagDirtyMessage("Faults");
              return;
            };
            break;
        }
        while (temp.Length < 4) temp = "0" + temp;
        #endregion

        #region Send to rig
        // The sign is chosen from the same data - 1500 difference. Exactly 1500 counts as positive
        // and sends "IS 0000;".
        switch (RadioState.radio)
        {
          case "TS-480":
            if ((data - 1500) >= 0)
            {
              myComSend("IS " + temp + ";", false);
            }
            else
            {
              myComSend("IS-" + temp + ";", false);
            }
            break;
          default:
            // Other models accept only CW, checked above, and always send a space instead of a
            // sign, for example "IS 0700;".
            myComSend("IS " + temp + ";", false);
            break;
        }
        #endregion
      }
    }

    /// <summary>
    /// Sets the DSP low cut as a step index with SL, for inputs between 0 and 1000. The value is
    /// first stepped in hertz and then turned into the index the radio expects.
    /// </summary>
    private void SetSldrDSPLow(int data)
    {
      if (data >= 0 && data <= 1000) 
      {
        if ((RadioState.radio == "TS-590" && RadioState.dropdown["Mode"].Contains("SB"))
          || (RadioState.radio != "TS-590" && RadioState.dropdown["Mode"].Contains("SB"))
          || (RadioState.radio == "TS-590" && RadioState.dropdown["Mode"].Contains("FM"))
          || (RadioState.radio != "TS-590" && RadioState.dropdown["Mode"].Contains("FM")) )
        {
          // Every branch of the condition above reduces to the mode containing "SB" or "FM",
          // whatever the model.
          data = RoundToScale(new int[]{0, 50, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000}, data);
        }
        else if (RadioState.dropdown["Mode"].Contains("AM")) 
        {
          // AM steps end in 1, such as 101, so the switch below can tell them apart from SSB/FM
          // steps. For example 501 on a non-TS-590 radio becomes index 3, not the 6 that 500
          // gives.
          if (RadioState.radio == "TS-590") data = RoundToScale(new int[]{0, 101, 201, 301}, data);
          else data = RoundToScale(new int[]{0, 101, 201, 501}, data);
        }
        else
        {
          RadioState.message["Faults"] = "DSP Cut-Off N/A in "+RadioState.dropdown["Mode"];
          RadioState.FlagDirtyMessage("Faults");
          return;
        }
        //Recalc
        switch (data)
        {
          // Turns the stepped hertz value into an index. For SSB/FM, 0–1000 maps to 0–11. For AM,
          // 0, 101, 201 and 301/501 map to 0–3. A value not listed here would pass through
          // unchanged.
          case 0: { data = 0; break; }
          case 50: { data = 1; break; }
          case 100: { data = 2; break; }
          case 200: { data = 3; break; }
          case 300: { data = 4; break; }
          case 400: { data = 5; break; }
          case 500: { data = 6; break; }
          case 600: { data = 7; break; }
          case 700: { data = 8; break; }
          case 800: { data = 9; break; }
          case 900: { data = 10; break; }
          case 1000: { data = 11; break; }
          case 101: { data = 1; break; }
          case 201: { data = 2; break; }
          case 301: { data = 3; break; }
          case 501: { data = 3; break; }
        }
        // The index is padded to two digits, so 300 in SSB becomes "SL04;".
        string sData = data.ToString();
        while (sData.Length < 2) sData = "0" + sData;
        myComSend("SL" + sData + ";", false);
      }
    }
    
    /// <summary>
    /// High-cut counterpart of SetSldrDSPLow. It accepts 1000–5000 and sends an SH index. The
    /// TS-2000 uses a shorter table that starts at 1400, so its indexes differ from other models.
    /// </summary>
    private void SetSldrDSPHigh(int data)
    {
      if (data >= 1000 && data <= 5000)
      {
        if ((RadioState.radio == "TS-2000" && RadioState.dropdown["Mode"].Contains("SB"))
          || (RadioState.radio != "TS-2000" && RadioState.dropdown["Mode"].Contains("SB"))
          || (RadioState.radio == "TS-2000" && RadioState.dropdown["Mode"].Contains("FM"))
          || (RadioState.radio != "TS-2000" && RadioState.dropdown["Mode"].Contains("FM")) )
        {
          // The condition above again reduces to the mode containing "SB" or "FM". The model only
          // picks which table is used.
          if (RadioState.radio == "TS-2000") data = RoundToScale(new int[]{1400, 1600, 1800, 2000, 2200, 2400, 2600, 2800, 3000, 3400, 4000, 5000}, data);
          else data = RoundToScale(new int[]{1000, 1200, 1400, 1600, 1800, 2000, 2200, 2400, 2600, 2800, 3000, 3400, 4000, 5000}, data);
        }
        else if (RadioState.dropdown["Mode"].Contains("AM")) 
        {
          // AM steps end in 1 so that the index switches can keep them apart from SSB/FM values
          // with the same round number.
          data = RoundToScale(new int[]{2501, 3001, 4001, 5001}, data);
        }
        else
        {
          RadioState.message["Faults"] = "DSP Cut-Off N/A in "+RadioState.dropdown["Mode"];
          RadioState.FlagDirtyMessage("Faults");
          return;
        }
        //Recalc
        if (RadioState.radio == "TS-2000")
        {
          // On the TS-2000, 1400–5000 map to 0–11. For example 3000 becomes 8 and is sent as
          // "SH08;".
          switch (data)
          {
            case 1400: { data = 0; break; }
            case 1600: { data = 1; break; }
            case 1800: { data = 2; break; }
            case 2000: { data = 3; break; }
            case 2200: { data = 4; break; }
            case 2400: { data = 5; break; }
            case 2600: { data = 6; break; }
            case 2800: { data = 7; break; }
            case 3000: { data = 8; break; }
            case 3400: { data = 9; break; }
            case 4000: { data = 10; break; }
            case 5000: { data = 11; break; }
            case 2501: { data = 0; break; }
            case 3001: { data = 1; break; }
            case 4001: { data = 2; break; }
            case 5001: { data = 3; break; }
          }
        }
        else
        {
          // Other models start at 1000, so the same 3000 becomes index 10. AM again maps to 0–3.
          switch (data)
          {
            case 1000: { data = 0; break; }
            case 1200: { data = 1; break; }
            case 1400: { data = 2; break; }
            case 1600: { data = 3; break; }
            case 1800: { data = 4; break; }
            case 2000: { data = 5; break; }
            case 2200: { data = 6; break; }
            case 2400: { data = 7; break; }
            case 2600: { data = 8; break; }
            case 2800: { data = 9; break; }
            case 3000: { data = 10; break; }
            case 3400: { data = 11; break; }
            case 4000: { data = 12; break; }
            case 5000: { data = 13; break; }
            case 2501: { data = 0; break; }
            case 3001: { data = 1; break; }
            case 4001: { data = 2; break; }
            case 5001: { data = 3; break; }
          }
        }
        string sData = data.ToString();
        while (sData.Length < 2) sData = "0" + sData;
        myComSend("SH" + sData + ";", false);
      }
    }

    /// <summary>
    /// Main-receiver AF gain, 0–255, sent as "AG0" plus three digits, so 42 sends "AG0042;". Values
    /// out of range send nothing.
    /// </summary>
    private void SetSldrAfGain(int data)
    {
      if (data >= 0 && data <= 255)
      {
        string sData = data.ToString();
        while (sData.Length < 3) sData = "0" + sData;
        myComSend("AG0" + sData + ";", false);
      }
    }

    /// <summary>
    /// CW keying speed, 4–60, padded to three digits, so 20 sends "KS020;".
    /// </summary>
    private void SetSldrCWSpeed(int data)
    {
      if (data >= 4 && data <= 60)
      {
        string sData = data.ToString();
        while (sData.Length < 3) sData = "0" + sData;
        myComSend("KS" + sData + ";", false);
      }
    }

    /// <summary>
    /// Same as SetSldrAfGain, but with receiver digit 1 in place of 0.
    /// </summary>
    private void SetSldrSubAfGain(int data)
    {
      if (data >= 0 && data <= 255)
      {
        string sData = data.ToString();
        while (sData.Length < 3) sData = "0" + sData;
        myComSend("AG1" + sData + ";", false);
      }
    }

    /// <summary>
    /// The allowed range depends on the model: the TS-480 accepts 0–100 and other models 0–255.
    /// Both send RG with three digits.
    /// </summary>
    private void SetSldrRfGain(int data)
    {
      switch (RadioState.radio)
      {
        case "TS-480":
          if (data>=0 && data <= 100)
          {
            string sData = data.ToString();
            while (sData.Length < 3) sData = "0" + sData;
            myComSend("RG" + sData + ";", false);
          }
          break;
        default:
          if (data>=0 && data <= 255)
          {
            string sData = data.ToString();
            while (sData.Length < 3) sData = "0" + sData;
            myComSend("RG" + sData + ";", false);
          }
          break;
      }
    }

    /// <summary>
    /// There is no range check here. The value is only left-padded to three digits, so 7 sends
    /// "ML007;".
    /// </summary>
    private void SetSldrMonitorLevel(int data)
    {
      string kyData = data.ToString().PadLeft(3, '0');
      myComSend("ML" + kyData + ";", false);
    }

    /// <summary>
    /// Also unchecked, padded to three digits for BP.
    /// </summary>
    private void SetSldrManualNotch(int data)
    {
      string kyData = data.ToString().PadLeft(3, '0');
      myComSend("BP" + kyData + ";", false);
    }

    /// <summary>
    /// Limits transmit power by highPowerHTX and by whether the mode is exactly "AM". Any value
    /// outside the limit is replaced by 5, not clamped to the nearest limit.
    /// </summary>
    private void SetSldrRfPower(int data) 
    {
      string txPowerString = data.ToString();
      // With highPowerHTX set, the limits are 5–50 in AM and 5–200 otherwise. Without it, they are
      // 5–25 and 5–100. For example, 150 without high power sends "PC005;".
      if (highPowerHTX)
      {
        if (RadioState.dropdown["Mode"] == "AM")
        {
          if (data < 5 || data > 50)
          {
            txPowerString = "5";
          }
        }
        else
        {
          if (data < 5 || data > 200)
          {
            txPowerString = "5";
          }
        }
      }
      else
      {
        if (RadioState.dropdown["Mode"] == "AM")
        {
          if (data < 5 || data > 25)
          {
            txPowerString = "5";
          }
        }
        else
        {
          if (data < 5 || data > 100)
          {
            txPowerString = "5";
          }
        }
      }
      while (txPowerString.Length < 3) txPowerString = "0" + txPowerString;
      // The string is padded to three digits, so 50 sends "PC050;".
      myComSend("PC" + txPowerString + ";", false);
    }
    
    /// <summary>
    /// Squelch, 0–255, padded to three digits.
    /// </summary>
    private void SetSldrSquelch(int data)
    {
      if (data >= 0 && data <= 255)
      {
        string sData = data.ToString();
        while (sData.Length < 3) sData = "0" + sData;
        // The TS-870 takes no receiver digit, so it gets "SQ" plus three digits, while other
        // models get "SQ0" plus three digits.
        if (RadioState.radio == "TS-870") myComSend("SQ" + sData + ";", false);
        else myComSend("SQ0" + sData + ";", false);
      }
    }

    /// <summary>
    /// Slope low and high send the raw slider value as a two-digit SL or SH index with no stepping
    /// or range check.
    /// </summary>
    private void SetSldrSlopeLow(int data) 
    {
      string kyData = data.ToString();
      myComSend("SL" + kyData.PadLeft(2, '0') + ";", false);
    }
    private void SetSldrSlopeHigh(int data)  
    {
      string kyData = data.ToString();
      myComSend("SH" + kyData.PadLeft(2, '0') + ";", false);
    }
    /// <summary>
    /// Noise reduction level sent as two digits with RL, with no range check.
    /// </summary>
    private void SetSldrNRLevel(int data) 
    {
      myComSend("RL" + data.ToString().PadLeft(2, '0') + ";", false);
    }

    /// <summary>
    /// Squelch for receiver 1, 0–255, sent with "SQ1".
    /// </summary>
    private void SetSldrSubSquelch(int data)
    {
      if (data >= 0 && data <= 255)
      {
        string sData = data.ToString();
        while (sData.Length < 3) sData = "0" + sData;
        myComSend("SQ1" + sData + ";", false);
      }
    }

    /// <summary>
    /// PL carries both processor levels in one command. The output level is read back from
    /// RadioState.slider["Proc Out"], so that entry must hold the current output value. For
    /// example, input 30 with an output of "50" sends "PL030050;".
    /// </summary>
    private void SetSldrProcIn(int data)
    {
      if (data >= 0 && data <= 100)
      {
        string sData = data.ToString();
        myComSend("PL" + sData.PadLeft(3, '0') + RadioState.slider["Proc Out"].PadLeft(3, '0') + ";", false);
      }
    }

    /// <summary>
    /// Mirror of SetSldrProcIn. It keeps the stored "Proc In" value and replaces only the output
    /// half.
    /// </summary>
    private void SetSldrProcOut(int data)
    {
      if (data >= 0 && data <= 100)
      {
        string sData = data.ToString();
        myComSend("PL" + RadioState.slider["Proc In"].PadLeft(3, '0') + sData.PadLeft(3, '0') + ";", false);
      }
    }
    #endregion

    #region Set messages

    /// <summary>
    /// Queues CW text for keying, unless the "Test" button is "1", in which case it does nothing.
    /// </summary>
    private void SetMsgCW(string data)
    {
      if (RadioState.button["Test"] != "1")
      {
        // Before queuing, it switches to mode 3 with MD3 when the mode name lacks "CW", and turns
        // VOX on with VX1 if it is off.
        if (!RadioState.dropdown["Mode"].Contains("CW")) myComSend("MD3;", false);
        if (!Numeric.ToBool(RadioState.button["VOX"])) myComSend("VX1;", false);
      // Text is appended to _kyToSend, so repeated calls add to the same buffer. The lock keeps
      // appends from interleaving with other code that takes _kyStringLock.
      lock (_kyStringLock)
      {
        _kyToSend += data;
      }
      // The worker thread is created and started only when _kyThread is null, so later calls only
      // add text. It is a background thread, so it does not keep the process alive.
      if (_kyThread == null)
      {
        _kyRunThread = true;
        _kyThread = new System.Threading.Thread(ProcessKYCommandThread);
        _kyThread.Name = "Kenwood_kyThread";
        _kyThread.IsBackground = true;
        _kyThread.Priority = System.Threading.ThreadPriority.Normal;
        _kyThread.Start();
      }
      }
    }
#endregion

    #endregion
  }
}
