/*
 * Sets up the Kenwood driver's model-specific controls and runs its background polling loop.
 * InitDriverFeatures chooses, from RadioState.radio, which buttons, dropdowns, sliders, messages
 * and statuses exist, then fills in their choice lists, slider ranges and starting values in
 * RadioState. It also creates two dormant one-shot timers: one clears error displays and one
 * releases a timed transmit. PollingThread loops while the driver runs and the radio is connected.
 * It either probes a powered-off radio with "PS;" or calls Poll each time a reply has been
 * flagged, forcing polling to resume if replies stop. The three Is480 helpers query the radio with
 * "TY;" and test one character of the reply.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace IXVALIN
{
  public partial class Kenwood : IDisposable
  {
    private void InitDriverFeatures()
    {
      _currFR = "0";
      _currFT = "0";
      _currSH = "2800";
      _currSL = "300";

      // Each model name gets its own comma-separated button list, and any unknown model falls to
      // the default list. Every list here includes Lock.
      switch (RadioState.radio)
      {
        case "TS-870":
          RadioState.buttons = "TX,TXt,PWR,Tune,Test,A / B,A=B,ATT,AIP,BC,NB,NR,Split,VOX,Proc,Lock,Notch,M-Tune,Stop";
          break;
        case "TS-570":
          RadioState.buttons = "TX,TXt,PWR,Tune,Test,A / B,A=B,ATT,Pre,BC,NB,NR,Split,VOX,Stop,Proc,Lock,M-Tune";
          break;
        case "TS-850":
        case "TS-950":
          RadioState.buttons = "TX,Test,A / B,A=B,AIP,Split,Lock";
          break;
        case "TS-450":
          RadioState.buttons = "TX,A / B,A=B,Split,AIP,Test,Stop,Lock";
          break;
        case "TS-2000":
          RadioState.buttons = "TX,TXd,TXt,PWR,Tune,Test,PA,RX Ant,A / B,A=B,CW-T,TEN,TSQL,ATT,Pre,BC,NB,Notch,NR1,NR2,Split,VOX,Stop,Proc,Lock,M-Tune";
          break;
        case "TS-590":
          RadioState.buttons = "TX,TXd,TXt,PWR,Tune,PA,Test,A / B,A=B,CW-T,RX Ant,TEN,TSQL,ATT,Pre,BC1,BC2,MNF,Notch,NB1,NB2,NR1,NR2,Split,VOX,Stop,Proc,Lock,M-Tune,Data";
          break;
        case "TS-480":
          RadioState.buttons = "TX,TXd,TXt,PWR,Tune,PA,Test,A / B,A=B,CW-T,TEN,TSQL,ATT,Pre,BC1,BC2,DNL1,DNL2,DNL3,NB,NR1,NR2,Split,VOX,Stop,Proc,Lock,M-Tune";
          break;
        default:
          RadioState.buttons = "TX,TXd,Tune,Test,ATT,Pre,BC,NB,NR,Split,VOX,Stop,Lock";
          break;
      }

      // The ContainsKey checks that follow rely on these names having been entered as keys in
      // RadioState.button.
      AddItemsToList(RadioState.buttons, RadioState.button);

      // The PWR button starts in the on state. PollingThread only probes for power-on while PWR
      // reads "0".
      if (RadioState.button.ContainsKey("PWR"))
        RadioState.button["PWR"] = "1";

      if (RadioState.button.ContainsKey("Main"))
        RadioState.button["Main"] = "1";

      // Every button list above includes Lock, so this timer is always created. It is built with
      // infinite due time and period, so it stays idle until something arms it with Change.
      if (RadioState.button.ContainsKey("Lock"))
        ErrDisplayTimer = new Timer(TimerEventDisplay, null, Timeout.Infinite, Timeout.Infinite);

      // This is created whenever the model has a TXt or an M-Tune button. It stays dormant until
      // armed, and TXtTimerEvent later disarms it again.
      if (RadioState.button.ContainsKey("TXt") || RadioState.button.ContainsKey("M-Tune"))
        TimerTXtButn = new Timer(TXtTimerEvent, null, Timeout.Infinite, Timeout.Infinite);

      // Dropdown names are chosen per model the same way as the buttons. The same string then
      // seeds both the choice lists and the current selections, so the two dictionaries hold
      // matching keys.
      switch (RadioState.radio)
      {
        case "TS-870":  //check list of Radios that have Speech Processor
          RadioState.dropdowns = "Mode,Antenna,Auto Tune,Tx Meter";
          break;
        case "TS-570":  //check list of Radios that have Speech Processor
          RadioState.dropdowns = "Mode,Antenna,Auto Tune,AGC,Tx Meter";
          break;
        case "TS-850":
        case "TS-950":
          RadioState.dropdowns = "Mode,Tx Meter,Filter";
          break;
        case "TS-450":
          RadioState.dropdowns = "Mode";
          break;
        case "TS-2000":
          RadioState.dropdowns = "Mode,Antenna,Auto Tune,AGC,CTCSS,Tx Meter,Quick Memory,Tx EQ,Rx EQ,Repeater Shift"; //Tx-eq and RegPrmtrs work but is total Garbage. 
          break;
        case "TS-590":
          RadioState.dropdowns = "Mode,Antenna,Auto Tune,AGC,CTCSS,Filter,Tx Meter,Quick Memory,Tx EQ,Rx EQ";	//Tx-eq works but is total Garbage.
          break;
        case "TS-480":
          RadioState.dropdowns = "Mode,Antenna,Auto Tune,AGC,CTCSS,Tx Meter,Quick Memory,Tx EQ,Rx EQ";	//Tx-eq works but is total Garbage. 
          break;
        default:
          RadioState.dropdowns = "Mode,Antenna";
          break;
      }

      AddItemsToList(RadioState.dropdowns, RadioState.list);
      AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

      if (RadioState.list.ContainsKey("Repeater Shift"))
        RadioState.list["Repeater Shift"] = "Plus,Simplex,Minus";

      if (RadioState.list.ContainsKey("Mode"))
        RadioState.list["Mode"] = "AM,CW,LSB,USB,FM,FSK,CW-R,FSK-R";

      if (RadioState.list.ContainsKey("Antenna"))
        RadioState.list["Antenna"] = "One,Two";

      if (RadioState.list.ContainsKey("Auto Tune"))
        RadioState.list["Auto Tune"] = "Both RX/TX,TX Only,Off";

      // TS-590 is the only other model with a Filter dropdown, and it gets the two-entry A/B
      // choice. TS-850 and TS-950 get the seven-entry bandwidth list and start on SSB.
      if (RadioState.dropdown.ContainsKey("Filter") && RadioState.radio != "TS-850" && RadioState.radio != "TS-950")
      {
        RadioState.list["Filter"] = "Filter A,Filter B";
        RadioState.dropdown["Filter"] = "Filter A";
      }
      else if (RadioState.dropdown.ContainsKey("Filter") && (RadioState.radio == "TS-850" || RadioState.radio == "TS-950"))
      {
        RadioState.list["Filter"] = "FM Wide,FM Nar,AM,AM Nar,SSB,CW,CW Nar";
        RadioState.dropdown["Filter"] = "SSB";
      }

      // Only TS-2000 gets the seven-step AGC list. TS-570, TS-590 and TS-480 fall to the
      // three-entry list.
      if (RadioState.list.ContainsKey("AGC"))
      {
        switch (RadioState.radio)
        {
          case "TS-2000":	//Verified
            RadioState.list["AGC"] = "Ultra Fast,Faster (FSK),Fast (CW),Normal (SSB),Slow (AM),Ultra Slow,Off";
            break;
          default:
            RadioState.list["AGC"] = "Off,Slow,Fast";
            break;
        }
      }
	  
      // The three tone lists differ only in a few extra entries for TS-480 and TS-590 and in a
      // trailing 1750 entry on the longer lists. Each list's first entry becomes the starting
      // selection further down.
      if (RadioState.list.ContainsKey("CTCSS"))    
      {
        switch (RadioState.radio)
        {
          case "TS-480":
          case "TS-590":
            RadioState.list["CTCSS"] = "67.0,69.3,71.9,74.4,77.0,79.7,82.5,85.4,88.5,91.5,94.8,97.4,100.0,103.5,107.2,110.9,114.8,118.8,123.0,127.3,131.8,136.5,141.3,146.2,151.4,156.7,162.2,167.9,173.8,179.9,186.2,192.8,203.5,206.5,210.7,218.1,225.7,229.1,233.6,241.8,250.3,254.1,1750";
            break;
          case "TS-2000":
          case "TS-870":
          case "TS-570":
            RadioState.list["CTCSS"] = "67.0,71.9,74.4,77.0,79.7,82.5,85.4,88.5,91.5,94.8,97.4,100.0,103.5,107.2,110.9,114.8,118.8,123.0,127.3,131.8,136.5,141.3,146.2,151.4,156.7,162.2,167.9,173.8,179.9,186.2,192.8,203.5,210.7,218.1,225.7,233.6,241.8,250.3,1750";
            break;
          default:
            RadioState.list["CTCSS"] = "67.0,71.9,74.4,77.0,79.7,82.5,85.4,88.5,91.5,94.8,97.4,100.0,103.5,107.2,110.9,114.8,118.8,123.0,127.3,131.8,136.5,141.3,146.2,151.4,156.7,162.2,167.9,173.8,179.9,186.2,192.8,203.5,210.7,218.1,225.7,233.6,241.8,250.3";
            break;
        }
      }

      // Tx EQ appears only in the TS-2000, TS-480 and TS-590 dropdown strings, and each of those
      // also has Rx EQ. That is why both lists are filled together and no default case is needed.
      if (RadioState.list.ContainsKey("Tx EQ"))
      {
        switch (RadioState.radio)
        {
          case "TS-2000":
            RadioState.list["Tx EQ"] = "Off,H Boost,F Pass,B Boost,Conv,User";
            RadioState.list["Rx EQ"] = "Off,H Boost,F Pass,B Boost,Conv,User";
            break;
          case "TS-480":
          case "TS-590":
            RadioState.list["Tx EQ"] = "Off,H Boost1,H Boost2,F Pass,B Boost1,B Boost2,Conv,User";
            RadioState.list["Rx EQ"] = "Off,H Boost1,H Boost2,F Pass,B Boost1,B Boost2,Conv,User";
            break;
        }
      }

      // The dropdown dictionary is checked here while the list dictionary is written. This is safe
      // because both were seeded from the same name string.
      if (RadioState.dropdown.ContainsKey("Tx Meter"))
        RadioState.list["Tx Meter"] = "Power,SWR,Comp,ALC";

      if (RadioState.dropdown.ContainsKey("Mode"))
        RadioState.dropdown["Mode"] = "AM";

      if (RadioState.dropdown.ContainsKey("Antenna"))
        RadioState.dropdown["Antenna"] = "One";

      if (RadioState.dropdown.ContainsKey("Auto Tune"))
        RadioState.dropdown["Auto Tune"] = "TX Only";

      if (RadioState.dropdown.ContainsKey("AGC"))
        RadioState.dropdown["AGC"] = "Off";

      // This step must stay after the CTCSS list is filled, because it takes the first
      // comma-separated entry of that list as the starting tone. For TS-480 that entry is "67.0".
      if (RadioState.dropdown.ContainsKey("CTCSS"))
        RadioState.dropdown["CTCSS"] = IXVALIN.CommaSeparatedValues.Split(RadioState.list["CTCSS"])[0];

      if (RadioState.dropdown.ContainsKey("Tx Meter"))
        RadioState.dropdown["Tx Meter"] = "Power";

      if (RadioState.list.ContainsKey("Quick Memory"))
        RadioState.list["Quick Memory"] = "Off,CH0,CH1,CH2,CH3,CH4,CH5,CH6,CH7,CH8,CH9";

      // Slider names are chosen per model. TS-450 gets an empty list, so it has no sliders.
      switch (RadioState.radio)
      {
        case "TS-850":
        case "TS-950":
          RadioState.sliders = "Slope High,Slope Low";
          break;
        case "TS-450":
          RadioState.sliders = "";
          break;
        case "TS-570":
          RadioState.sliders = "CW Speed,RF Gain,RF Power,Squelch";
          break;
        case "TS-870":
          RadioState.sliders = "Fltr Width,IF Shift,High Cut,Low Cut,AF Gain,RF Gain,RF Power,Squelch,Proc In,Proc Out,Monitor Level,CW Speed";
          break;
        case "TS-2000":
          RadioState.sliders = "DSP Low Cut-Off,DSP High Cut-Off,CW Filter Width,FC Shift,AF Gain,Mic Gain,CW Speed,RF Gain,RF Power,Squelch,Sub Squelch,Proc In,Proc Out,Monitor Level,NR Level";
          break;
        case "TS-590":
          RadioState.sliders = "DSP Low Cut-Off,DSP High Cut-Off,CW Filter Width,FC Shift,AF Gain,Mic Gain,CW Speed,RF Gain,RF Power,Squelch,Proc In,Proc Out,Monitor Level,MNF Freq,NR Level";
          break;
        case "TS-480":
          RadioState.sliders = "DSP Low Cut-Off,DSP High Cut-Off,CW Filter Width,FC Shift,AF Gain,Mic Gain,CW Speed,RF Gain,RF Power,Squelch,Proc In,Proc Out,Monitor Level,NR Level";
          break;
        default:
          RadioState.sliders = "RF Gain,RF Power,Squelch";
          break;
      }

      // Each slider name is entered both in range, which holds its limits, and in slider, which
      // holds its current value.
      AddItemsToList(RadioState.sliders, RadioState.range);
      AddItemsToList(RadioState.sliders, RadioState.slider);

      // Range strings hold three comma-separated fields: a low value, a high value, and a third
      // field such as "0", "M10 Hz", "D1000 KHz" or "0 WPM". The code that reads these strings
      // decides what the third field means.
      if (RadioState.radio == "TS-850" || RadioState.radio == "TS-950")
      {
        if (RadioState.range.ContainsKey("Slope High"))
        {
          RadioState.range["Slope High"] = "0,20,0";
          RadioState.slider["Slope High"] = "0";
        }

        if (RadioState.range.ContainsKey("Slope Low"))
        {
          RadioState.range["Slope Low"] = "0,20,0";
          RadioState.slider["Slope Low"] = "0";
        }
      }

      if (RadioState.radio == "TS-870")
      {
        if (RadioState.range.ContainsKey("Fltr Width"))
        {
          RadioState.range["Fltr Width"] = "5,100,M10 Hz";
          RadioState.slider["Fltr Width"] = "5";
        }

        if (RadioState.range.ContainsKey("Low Cut"))
        {
          RadioState.range["Low Cut"] = "0,100,M10 Hz";
          RadioState.slider["Low Cut"] = "0";
        }

        if (RadioState.range.ContainsKey("IF Shift"))
        {
          RadioState.range["IF Shift"] = "400,1000, Hz"; //frequency is in M10
          RadioState.slider["IF Shift"] = "400";
        }

        if (RadioState.range.ContainsKey("High Cut"))
        {
          RadioState.range["High Cut"] = "1400,6000, Hz"; // this frequency is in M10
          RadioState.slider["High Cut"] = "1400";
        }
      }

      // The DSP cut-off ranges are written only when the model has those sliders. TS-2000 starts
      // its high cut-off at 1400 instead of 1000.
      switch (RadioState.radio)
      {
        case "TS-2000":
          if (RadioState.range.ContainsKey("DSP High Cut-Off")) RadioState.range["DSP High Cut-Off"] = "1400,5000,D1000 KHz";	//50 Hz increments
          if (RadioState.range.ContainsKey("DSP Low Cut-Off")) RadioState.range["DSP Low Cut-Off"] = "0,1000,D1000 KHz";		//50 Hz increments		
          break;
        default:
          if (RadioState.range.ContainsKey("DSP High Cut-Off")) RadioState.range["DSP High Cut-Off"] = "1000,5000,D1000 KHz";
          if (RadioState.range.ContainsKey("DSP Low Cut-Off")) RadioState.range["DSP Low Cut-Off"] = "0,1000,D1000 KHz";
          break;
      }

      switch (RadioState.radio)
      {
        case "TS-590":
          if (RadioState.range.ContainsKey("CW Filter Width")) RadioState.range["CW Filter Width"] = "50,2500,D1000 KHz";
          break;
        default:
          if (RadioState.range.ContainsKey("CW Filter Width")) RadioState.range["CW Filter Width"] = "50,2000,D1000 KHz";
          break;
      }

      // Models not named here, including TS-870 which has no FC Shift slider, leave any FC Shift
      // range unset.
      switch (RadioState.radio)
      {
        case "TS-480":	//unverified
          if (RadioState.range.ContainsKey("FC Shift")) RadioState.range["FC Shift"] = "400,2600,D1000 KHz";
          break;
        case "TS-590":  //Note that the 590 only accepts 200-300-400-450-500
          if (RadioState.range.ContainsKey("FC Shift")) RadioState.range["FC Shift"] = "300,1000,D1000 KHz";
          break;
        case "TS-2000":
          if (RadioState.range.ContainsKey("FC Shift")) RadioState.range["FC Shift"] = "400,1000,D1000 KHz";
          break;
      }

      if (RadioState.range.ContainsKey("AF Gain")) RadioState.range["AF Gain"] = "0,255,0";

      if (RadioState.range.ContainsKey("Mic Gain"))
      {
        RadioState.range["Mic Gain"] = "0,100,0";
        RadioState.slider["Mic Gain"] = "0";
      }

      switch (RadioState.radio)
      {
        case "TS-590":
          if (RadioState.range.ContainsKey("CW Speed")) RadioState.range["CW Speed"] = "4,60,0 WPM"; // Speed for this is CW WPM 
          break;
        default:
          if (RadioState.range.ContainsKey("CW Speed")) RadioState.range["CW Speed"] = "10,60,0 WPM"; // Speed for this is CW WPM 
          break;
      }

      // On TS-480 the RF Power range is chosen from flags in the order highPowerHTX, highPowerJAP,
      // lowPowerJAP, otherwise 5 to 100 W. These flags must already be set before this method runs
      // for the range to match the radio.
      switch (RadioState.radio)
      {
        case "TS-480":
          if (RadioState.range.ContainsKey("RF Gain")) RadioState.range["RF Gain"] = "0,100,0 %"; //Different from All other Models. 
          if (highPowerHTX)
          {
            if (RadioState.range.ContainsKey("RF Power")) RadioState.range["RF Power"] = "5,200,0 W"; //Smaller output between some Models! 
          }
          else if (highPowerJAP)
          {
            if (RadioState.range.ContainsKey("RF Power")) RadioState.range["RF Power"] = "5,50,0 W"; //Smaller output between some Models! 
          }
          else if (lowPowerJAP)
          {
            if (RadioState.range.ContainsKey("RF Power")) RadioState.range["RF Power"] = "5,20,0 W"; //Smaller output between some Models! 
          }
          else
          {
            if (RadioState.range.ContainsKey("RF Power")) RadioState.range["RF Power"] = "5,100,0 W"; 
          }
          break;
        default:
          if (RadioState.range.ContainsKey("RF Gain")) RadioState.range["RF Gain"] = "0,255,0";
          if (RadioState.range.ContainsKey("RF Power")) RadioState.range["RF Power"] = "5,100,0 W";
          break;
      }

      if (RadioState.range.ContainsKey("Squelch")) RadioState.range["Squelch"] = "0,255,0";
      if (RadioState.range.ContainsKey("Sub Squelch")) RadioState.range["Sub Squelch"] = "0,255,0";
      if (RadioState.range.ContainsKey("Proc In")) RadioState.range["Proc In"] = "0,100,0";

      // TS-870 uses a 0 to 255 monitor scale, while every other model with this slider uses 0 to
      // 9.
      if (RadioState.range.ContainsKey("Monitor Level"))
      {
        if (RadioState.radio == "TS-870")
          RadioState.range["Monitor Level"] = "0,255,0";   //Different from TS2000
        else
          RadioState.range["Monitor Level"] = "0,9,0";   //Different from TS2000
      }

      if (RadioState.range.ContainsKey("Proc Out")) RadioState.range["Proc Out"] = "0,100,0";

      // These sliders start at "0" whenever they exist, whatever the low end of their range is.
      if (RadioState.slider.ContainsKey("CW Filter Width")) RadioState.slider["CW Filter Width"] = "0";
      if (RadioState.slider.ContainsKey("FC Shift")) RadioState.slider["FC Shift"] = "0";
      if (RadioState.slider.ContainsKey("AF Gain")) RadioState.slider["AF Gain"] = "0";

      if (RadioState.slider.ContainsKey("CW Speed")) RadioState.slider["CW Speed"] = "0";

      if (RadioState.slider.ContainsKey("RF Gain")) RadioState.slider["RF Gain"] = "0";
      if (RadioState.slider.ContainsKey("RF Power")) RadioState.slider["RF Power"] = "0";
      if (RadioState.slider.ContainsKey("Squelch")) RadioState.slider["Squelch"] = "0";
      if (RadioState.slider.ContainsKey("Sub Squelch")) RadioState.slider["Sub Squelch"] = "0";
      if (RadioState.slider.ContainsKey("Proc In")) RadioState.slider["Proc In"] = "0";
      if (RadioState.slider.ContainsKey("Proc Out")) RadioState.slider["Proc Out"] = "0";
      if (RadioState.slider.ContainsKey("Monitor Level")) RadioState.slider["Monitor Level"] = "0";

      // Only TS-590 lists MNF Freq, and both its range and starting value are set here.
      if (RadioState.slider.ContainsKey("MNF Freq"))
      {
        RadioState.range["MNF Freq"] = "0,127,0";
        RadioState.slider["MNF Freq"] = "0";
      }

      // NR Level is set up with a 1 to 10 range and starts at 1, the low end of that range.
      if (RadioState.slider.ContainsKey("NR Level"))
      {
        RadioState.range["NR Level"] = "1,10,0";
        RadioState.slider["NR Level"] = "1";
      }

      // The five listed models get a CW message as well as Faults. Every other model gets Faults
      // only.
      switch (RadioState.radio)
      {
        case "TS-570":
        case "TS-2000":
        case "TS-590":
        case "TS-480":
        case "TS-870":
          if (is590SG)
            RadioState.messages = "CW,Faults";
          else   
            RadioState.messages = "CW,Faults"; //CW Decoder is on by default. 
          break;
        default:
          RadioState.messages = "Faults";
          break;
      }

      AddItemsToList(RadioState.messages, RadioState.message);

      if (RadioState.message.ContainsKey("CW")) RadioState.message["CW"] = "";
      if (RadioState.message.ContainsKey("Decoder")) RadioState.message["Decoder"] = ""; //temporary fix for 480 since method to decode cw messages in statuses may not work
      // Faults is written without a check because every message list includes it.
      // TimerEventDisplay reads this key directly.
      RadioState.message["Faults"] = "";   
      
      // Only TS-2000 gets status entries. The guard below skips the add when the string is empty.
      switch (RadioState.radio)
      {
        case "TS-2000":
          RadioState.statuses = "Main,Sub";
          break;
        case "TS-570":
        case "TS-590":   //Main and Sub statuses are TBD. I don't have a TS-590 radio so I can't test them. 
        case "TS-480":   
          RadioState.statuses = ""; //Sub Rx does not work anymore for these models. 
          break;
        default:
          RadioState.statuses = "";   //We don't need a "Main" status that isn't being used. It just adds bytes per second to the output string.
          break;
      }

      if (RadioState.statuses.Length > 0)
        AddItemsToList(RadioState.statuses, RadioState.status);

    }


		/// <summary>
		/// Sends "TY;" and reads up to ";" with a timeout of 300. It strips all leading 'T' and
		/// then 'Y' characters and the trailing ';'. For example, a reply of "TY120;" becomes
		/// "120", and its third character '0' makes this method return true.
		/// </summary>
		private bool Is480HTX_Model()
		{	
			highPowerHTX = false; //clear any flags in case of a second run through 
			// Read from the radio to see what it is reporting as a result 

			string tyoutput = myComSendAndReadTo("TY;", ";", 300, false).TrimStart('T').TrimStart('Y').TrimEnd(';');
			// An empty or short reply, such as after a timeout, leaves fewer than three characters
			// and gives false.
			if (tyoutput.Length >= 3) 
				return tyoutput[2] == '0'; //TY003 Says I have a HTX
			return false; 
		}
		
		/// <summary>
		/// Uses the same "TY;" query and trimming as Is480HTX_Model but tests the third character
		/// for '2'.
		/// </summary>
		private bool Is480JAP50W_Model()
		{
			highPowerHTX = false; //clear any flags in case of a second run through 
			// Read from the radio to see what it is reporting as a result 

			string tyoutput = myComSendAndReadTo("TY;", ";", 300, false).TrimStart('T').TrimStart('Y').TrimEnd(';');
			if (tyoutput.Length >= 3) 
				return tyoutput[2] == '2'; //TY004 Says I have a JAP 50W
			return false; 
		}
		
		/// <summary>
		/// Uses the same "TY;" query and trimming as Is480HTX_Model but tests the third character
		/// for '3'.
		/// </summary>
		private bool Is480JAP20W_Model()
		{
			highPowerHTX = false; //clear any flags in case of a second run through 
			// Read from the radio to see what it is reporting as a result 

			string tyoutput = myComSendAndReadTo("TY;", ";", 300, false).TrimStart('T').TrimStart('Y').TrimEnd(';');
			if (tyoutput.Length >= 3) 
				return tyoutput[2] == '3'; //TY005 Says I have a JAP 20W
			return false; 
		}

    /// <summary>
    /// This is the ErrDisplayTimer callback and runs on a thread-pool thread. When the driver is
    /// running, it clears both frequency error texts and the TX error flag.
    /// </summary>
    private void TimerEventDisplay(Object t)
    {
      if ((RadioState != null && RadioSetState != null) && isRunning)
      {
        FreqDisplayError = "";
        FreqDisplayErrorB = "";
        TxError = false;

        // The Faults message is flagged dirty only when it actually held text, so clearing an
        // already empty message sends no update.
        if (RadioState.message["Faults"] != "")
        {
          RadioState.message["Faults"] = "";
          RadioState.FlagDirtyMessage("Faults");
        }
        // Disarming the timer makes each arming fire once. Something else must call Change again
        // to show the next error for a while.
        ErrDisplayTimer.Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    /// <summary>
    /// This is the TimerTXtButn callback. It acts only when the model has a TXt button and that
    /// button is on.
    /// </summary>
    private void TXtTimerEvent(Object t)
    {
      if ((RadioState != null && RadioSetState != null) && isRunning && RadioState.button.ContainsKey("TXt"))
      {
        if (Numeric.ToBool(RadioState.button["TXt"]))
        {
          // The radio is unkeyed first, and then TXt, plus M-Tune when present, are shown as off
          // and flagged dirty so the display follows.
          SetButnTXt(false, BreakKeyLine);

          RadioState.button["TXt"] = "0";
          RadioState.FlagDirtyButton("TXt");

          if (RadioState.button.ContainsKey("M-Tune"))
          {
            RadioState.button["M-Tune"] = "0";
            RadioState.FlagDirtyButton("M-Tune");
          }
        }
        // The timer is disarmed even when TXt was already off, so a late firing does not repeat.
        TimerTXtButn.Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    /// <summary>
    /// Runs until the driver stops or the radio disconnects. Each pass sleeps about 100 ms at the
    /// end, and the power-probe branch adds another 100 ms.
    /// </summary>
    private void PollingThread()
    {
      bool keepGoing = (isRunning && RadioState != null && RadioState.isConnected);

      while (keepGoing)
      {
        keepGoing = (isRunning && RadioState != null && RadioState.isConnected);
        // Skipping to the loop test with keepGoing false ends the loop at once.
        if (!keepGoing) continue;
        // Power-probe mode applies only when PWR reads "0", normal polling is suspended by
        // _ignorePoll, and the DataReceived handler is not attached.
        if ((RadioState != null && RadioState.button.ContainsKey("PWR") && RadioState.button["PWR"] == "0" && _ignorePoll && !_comEventAttached))
        {
          lock (_powerLock)
          {           
            // Holding _powerLock while sending "PS;" keeps the probe and the power-on step
            // together. A reply containing "PS1" means the radio answered as powered.
            if (RadioState != null && isRunning && com != null && com.IsOpen && myComSendAndReadTo("PS;", ";",200,false).Contains("PS1"))
            {
              _pollWait = 0;
              // A power-on is already under way when _powerup is set or PWR already reads "1", so
              // SetButnPWR is not called a second time.
              if (RadioState != null && isRunning && com != null && com.IsOpen && !_powerup && RadioState.button["PWR"] != "1")
              {
                RadioState.FlagInfo("Detected radio being turned on...");
                SetButnPWR(true);
              }

              // Setting dataRecvd lets the next pass in polling mode call Poll at once, if polling
              // is no longer suspended.
              dataRecvd = isRunning;
            }
          }
          Thread.Sleep(100);
        }
        else
        {
          if (!_ignorePoll)
          {
            // dataRecvd acts as a handshake: it is cleared before each Poll, and the next Poll
            // waits until it is set true again.
            if (dataRecvd)
            {
              dataRecvd = false;
              try
              {
                if (com != null && com.IsOpen)
                  Poll();
              }
              catch (Exception e)
              {
                // Poll exceptions are reported with the current iPoll index and do not stop the
                // loop.
                RadioState.FlagInfo("Polling Exception @ iPoll: " + iPoll.ToString() + " Message: " + e.Message);
              }
              _pollWait = 0;
            }
            else if (_pollWait > 15)
            {
              RadioState.FlagInfo("PollWait Read Timeout, Resuming Polling. Poll Index: " + (iPoll - 1).ToString());

              dataRecvd = true;
              _pollWait = 0;

              // The DataReceived handler is attached only once, and _comEventAttached records
              // that. Once it is set, the power-probe branch no longer runs.
              if (!_comEventAttached)
              {
                com.DataReceived += com_DataReceived;
                _comEventAttached = true;
              }
            }
          }
        }
       
        Thread.Sleep(100);
        // The counter stops at 1000 so it cannot grow without limit during long waits.
        if (_pollWait < 1000)
          _pollWait++;

        keepGoing = (isRunning && RadioState != null && RadioState.isConnected);
      }

      // Clearing pollRadio after the loop ends means that reference no longer points at a running
      // loop.
      pollRadio = null;
    }
  }
}
