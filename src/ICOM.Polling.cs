/*
 * Sends a repeating cycle of queries to the radio over the serial port, keeps derived indicator
 * state up to date on a background thread, and passes the radio's replies to the parser. Each call
 * to Poll runs one step and then advances iPoll. Step 0 marks every control dirty and starts
 * PollTransitoryControls. Steps 1–9 form a start-up pass that runs twice, and steps 10–18 then
 * repeat indefinitely. Most steps begin with PollMeters, which chooses meter queries based on
 * whether PTT or TX is active. Replies come in through com_DataReceived, which holds _sendPollLock
 * while parsing; Poll takes the same lock for its mode switches.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;

namespace IXVALIN
{
    /// <summary>
    /// ICOM radio controller. Communicates with ICOM transceivers via CI-V protocol
    /// over a serial (COM) port. Manages polling of radio state (meters, frequency,
    /// mode, band, controls) and writes control changes back to the radio.
    /// </summary>
    public partial class ICOM : IDisposable
    {
        /// <summary>
        /// Send the next poll step command to the radio and update the display.
        /// This is the main state-machine driver for radio polling.
        /// </summary>
        private void Poll()
		{
				// iPoll selects the step; the unconditional increment at the end of the method
				// advances it. A trace: 0 → 1…8 → 9, and the first time through step 9 it resets
				// to 0 so the next call runs step 1 again, skipping the reset in step 0. The
				// second time through, step 9 sets 9 and the increment gives 10. Steps 10–18 then
				// run in order, 19 falls to default, which sets 9, so the next call is step 10
				// again.
				switch (this.iPoll)
				{
                    // Runs only when iPoll is 0. It marks every control group and every individual
                    // button, message, status, slider and dropdown as dirty, so each one is
                    // re-sent to the display on the next update.
                    case 0:
                        {
                            #region Reset Controls
                            RadioState.FlagDirty("id");
                            RadioState.FlagDirty("version");
                            RadioState.FlagDirty("context");
                            RadioState.FlagDirty("radio");
                            RadioState.FlagDirty("buttons");
                            RadioState.FlagDirty("dropdowns");
                            RadioState.FlagDirty("sliders");
                            RadioState.FlagDirty("frequency");
                            RadioState.FlagDirty("messages");
                            // The meter value is a comma-separated string holding a name and two
                            // numbers. Here it is reset to "No Meter" with both numbers at 0 until
                            // a real meter reply arrives.
                            RadioState.smeter = "No Meter,0,0";
                            RadioState.FlagDirty("smeter");
                            // count holds the last index, and the loop runs up to and including
                            // it. An empty list gives -1, so the loop body never runs.
                            int count = RadioState.GetListCount(RadioState.buttons) - 1;
                            for (int i = 0; i <= count; i++)
                            {
                                string button = RadioState.GetButtonByKey(i);
                                RadioState.FlagDirtyButton(button);
                            }
                            // Same inclusive last-index loop as the buttons above, applied to the
                            // message list.
                            count = RadioState.GetListCount(RadioState.messages) - 1;
                            for (int i = 0; i <= count; i++)
                            {
                                string message = RadioState.GetMessageByKey(i);
                                RadioState.FlagDirtyMessage(message);
                            }
                            // Same pattern for statuses. Each status key is looked up by its
                            // position and flagged separately.
                            count = RadioState.GetListCount(RadioState.statuses) - 1;
                            for (int i = 0; i <= count; i++)
                            {
                                string status = RadioState.GetStatusByKey(i);
                                RadioState.FlagDirtyStatus(status);
                            }
                            // Sliders have both a value and a range, so each slider is flagged
                            // twice and the display can refresh its limits as well as its
                            // position.
                            count = RadioState.GetListCount(RadioState.sliders) - 1;
                            for (int i = 0; i <= count; i++)
                            {
                                string slider = RadioState.GetSliderByKey(i);
                                RadioState.FlagDirtySlider(slider);
                                RadioState.FlagDirtyRange(slider);
                            }
                            count = RadioState.GetListCount(RadioState.dropdowns) - 1;
                            for (int i = 0; i <= count; i++)
                            {
                                string dropdown = RadioState.GetDropdownByKey(i);
                                RadioState.FlagDirtyDropdown(dropdown);
                            }
                            // The memory-bank dropdown only exists on some configurations, so the
                            // reset to "Bank A" is guarded by the key check. Without the check,
                            // the call would run for radios that have no such control.
                            if (RadioState.dropdown.ContainsKey("Memory Bank"))
                            {
                                SetDpdwMemoryBank("Bank A");
                            }
                            // A new transitory-control thread is started every time step 0 runs.
                            // The thread ends on its own once its loop condition fails and then
                            // clears pollTransitory.
                            pollTransitory = new Thread(()=> {PollTransitoryControls ();});
                            // As a background thread, it does not keep the process alive on
                            // shutdown if it is still sleeping in its loop.
                            pollTransitory.IsBackground = true;
                            pollTransitory.Start();
                            #endregion
                        }
                        break;
                    // Step 1 sends the first round of meter, frequency, TX, mode and NB/NR
                    // queries. Every send in steps 1–9 uses an empty label, while the steady steps
                    // 10–18 pass a name as the second argument.
                    case 1:
						{
                            #region Read Initial Controls
                            mySend(Commands.getSmeterA, "");
                            mySend(Commands.getPOmeter, "");
							mySend(Commands.getSWRmeter, "");
                            mySend(Commands.getCOMPmeter, "");
                            mySend(Commands.getALCmeter, "");
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "");
							mySend(Commands.getDpdwMode, "");
							mySend(Commands.getButnNB, "");
							mySend(Commands.getButnNR, "");
							// pollcount is still 0 only during the first start-up pass, so the
							// "Validating Controls.." message appears once and not again on the
							// repeat pass.
							if (this.pollcount == 0)
								RadioState.FlagInfo("Validating Controls..");
							break;
                            #endregion
						}
					// Steps 2–8 match steady steps 11–17 query for query, except for the empty
					// labels and small differences in order. A change to one set usually needs the
					// same change in the other.
					case 2:
						{
                            #region Read Meters and Buttons
                            // Every step from 2 onward starts with PollMeters, so meter readings
                            // refresh once per Poll call no matter which controls the step reads.
                            PollMeters();
							mySend(Commands.getButnTX, "");
							mySend(Commands.getButnANF, "");
							mySend(Commands.getButnMNF, "");
							mySend(Commands.getButnMon, "");
							mySend(Commands.getButnTone, "");
							break;
                            #endregion
						}
					case 3:
						{
                            #region Read Buttons
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "");
							mySend(Commands.getButnTSQL, "");
							mySend(Commands.getButnLock, "");
							mySend(Commands.getButnComp, "");
							break;
                            #endregion
						}
					case 4:
						{
                            #region Read Dropdowns
                            PollMeters();
							mySend(Commands.getButnTX, "");
							mySend(Commands.getDpdwAGC, "");
							mySend(Commands.getDpdwPreAmp, "");
							mySend(Commands.getDpdwAtt, "");
							mySend(Commands.getAFGainsldr, "");
							break;
                            #endregion
						}
					case 5:
						{
                            #region Read Sliders
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "");
							mySend(Commands.getAFGainsldr, "");
							mySend(Commands.getRFGainsldr, "");
							mySend(Commands.getSQLsldr, "");
							mySend(Commands.getNRsldr, "");
							break;
                            #endregion
						}
					case 6:
						{
                            #region Read PBT, RFPwr, shift, Roof
                            PollMeters();
							mySend(Commands.getButnTX, "");
							mySend(Commands.getPBTInsidesldr, "");
							mySend(Commands.getPBTOutsidesldr, "");
							mySend(Commands.getRFPwrsldr, "");
                            // The roof-filter query is sent only if the radio has that dropdown,
                            // and one model uses its own command variant. If the dropdown is
                            // missing, neither branch sends anything.
                            if (RadioState.dropdown.ContainsKey("Roof Fltr") && RadioModel != Model.Icom7850)
                                mySend(Commands.getDpdwRoofFltr, "");
                            else if (RadioState.dropdown.ContainsKey("Roof Fltr") && RadioModel == Model.Icom7850)
                                mySend(Commands.getDpdwRoofFltr7850, "");
                            // The APF query depends only on the dropdown existing, not on the
                            // model.
                            if(RadioState.dropdown.ContainsKey("APF"))
                                mySend(Commands.getDpdwAPF, "");
                            break;
                            #endregion
                        }
					case 7:
						{
                            #region  Read Mic, MNF, Comp, Bal,
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "");
							mySend(Commands.getMicGainlsldr, "");
							mySend(Commands.getMNFsldr, "");
							mySend(Commands.getCompsldr, "");
							mySend(Commands.getBalsldr, "");
							break;
                            #endregion
						}
					case 8:
						{
                            #region Read NB, NRSldr, Tuner, Delay
                            PollMeters();
							mySend(Commands.getButnTX, "");
							mySend(Commands.getNBsldr, "");
							mySend(Commands.getNRsldr, "");
							mySend(Commands.getButnTuner, "");
							mySend(Commands.getBKDlysldr, "");
							mySend(Commands.getButnQSK, "");
							break;
                            #endregion
						}
					// Step 9 ends the start-up pass. Besides its queries, it counts the pass, may
					// switch an FM mode to LSB, and decides whether to repeat the start-up pass or
					// move on to steady polling.
					case 9:
						{
                            #region Read data butn, TX Width, Switch FM to LSB
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "");
							mySend(Commands.getButnQSK, "");
                            // The TX-width query has three forms: one for a single model, one
                            // shared by the six models in the second condition, and a default for
                            // every other model.
                            if (this.RadioModel == Model.Icom7000) // 7000
                                mySend(Commands.getDpdwTxWidth7000, "");
                            else if (this.RadioModel == Model.Icom7100 || this.RadioModel == Model.Icom7300 || this.RadioModel == Model.Icom9100 || this.RadioModel == Model.Icom9700
                                || this.RadioModel == Model.Icom7610 || this.RadioModel == Model.Icom7600)
                                mySend(Commands.getDpdwTxWidth7100, "");
                            else
                                mySend(Commands.getDpdwTxWidth, "");
                            // The Data button query is skipped for the same single model that uses
                            // its own TX-width command above.
                            if (this.RadioModel != Model.Icom7000)
                                mySend(Commands.getButnData, "");
                            mySend(Commands.getDpdwAnt, "");
                            mySend(Commands.getDpdwCTCSSTone, "");
                            mySend(Commands.getButnXFC, "");

                            // Each listed model gets its own hand-built frame. It begins with the
                            // two 0xFE bytes, carries CiVAddress in the third position and ends
                            // with 0xFD, with model-specific bytes before the end marker. Models
                            // not listed send no frame in this step. Step 18 sends the same frames
                            // with a "sidetone" label.
                            switch (RadioModel)
                            {
                                case Model.Icom746Pro:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x54 ,0xFD}, "");
                                    break;
                                case Model.Icom756ProII:
                                case Model.Icom756ProIII:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x04 ,0xFD}, "");
                                    break;
                                case Model.Icom7000:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,21 ,0xFD}, "");
                                    break;
                                case Model.Icom7100:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x01 ,51 ,0xFD}, "");
                                    break;
                                case Model.Icom7200:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x03 ,0x05 ,0xFD}, "");
                                    break;
                                case Model.Icom7300:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x01 ,88 ,0xFD}, "");
                                    break;
                                case Model.Icom7410:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,104 ,0xFD}, "");
                                    break;
                                case Model.Icom7600:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,36 ,0xFD}, "");
                                    break;
                                case Model.Icom7610:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x02 ,37 ,0xFD}, "");
                                    break;
                                case Model.Icom7700:
                                case Model.Icom7850:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,35 ,0xFD }, "");
                                    break;
                                case Model.Icom7800:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,23 ,0xFD}, "");
                                    break;
                                case Model.Icom9100:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,149 ,0xFD}, "");
                                    break;
                                case Model.Icom9700:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x02 ,33 ,0xFD}, "");
                                    break;
                            }

                            // pollcount goes from 0 to 1 on the first pass through step 9 and from
                            // 1 to 2 on the second. The check below uses this to run the start-up
                            // pass exactly twice before steady polling begins.
                            pollcount++;
                            // Contains matches any mode name that includes "FM". The Lock button
                            // is forced to 0 first and the original mode is saved in _orgMode so
                            // the radio can be put back into it later in this step.
                            if (RadioState.dropdown["Mode"].Contains("FM"))
                            {
                                RadioState.button["Lock"] = "0";
                                RadioState.FlagDirtyButton("Lock");
                                _orgMode = RadioState.dropdown["Mode"];
                                RadioState.FlagInfo("Switching Mode to LSB");
                                // SetDpdwMode runs under _sendPollLock, the lock com_DataReceived
                                // holds while parsing replies, so the mode change never
                                // interleaves with a reply being parsed.
                                lock (_sendPollLock)
                                {
                                    SetDpdwMode("LSB");
                                }
                            }
                            // Example: first pass, pollcount = 1, so iPoll is set to 0 and becomes
                            // 1 after the increment. Second pass, pollcount = 2, so iPoll is set
                            // to 9 and becomes 10, the first steady step. On that same call, any
                            // saved FM mode is restored.
                            if (pollcount > 1)
                            {
                                // Initial Radio setup done.
                                iPoll = 9;
                                if (_orgMode != "")
                                {
                                    RadioState.FlagInfo("Switching Mode back to " + _orgMode);
                                    lock (_sendPollLock)
                                    {
                                        RadioState.button["Lock"] = "0";
                                        RadioState.FlagDirtyButton("Lock");
                                        SetDpdwMode(_orgMode);
                                    }
                                }
                                RadioState.FlagInfo(RadioState.radio + " is Ready");
                            }
                            else
                                iPoll = 0; // If just the 1st poll, start Initial radio setup again.
                            break;
                            #endregion
                        }

					//Steady polling.
					case 10:
						{
                            #region Read Freq, TX, Mode NB, NR
                            // Steady polling mirrors the start-up steps, but now each send carries
                            // a label naming the control it reads. Frequency and TX are queried on
                            // alternating steps so they refresh often.
                            PollMeters();
							mySend(Commands.getFreq, "");
							// The TX button is read in every steady step, so PollMeters' check of
							// RadioState.button["TX"] is never more than one step out of date.
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getDpdwMode, "");
							mySend(Commands.getButnNB, "nbbutn");
							mySend(Commands.getButnNR, "nrbutn");
							break;
                            #endregion
						}
					case 11:
						{
                            #region Read TX, ANF, MNF, Mon, Tone
                            PollMeters();
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getButnANF, "anfbutn");
							mySend(Commands.getButnMNF, "mnfbutn");
							mySend(Commands.getButnMon, "monbutn");
							mySend(Commands.getButnTone, "tonebutn");
							break;
                            #endregion
						}
					case 12:
						{
                            #region Read Freq, TX, TSQL, Lock, Comp
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getButnTSQL, "tsqlbutn");
							mySend(Commands.getButnLock, "lockbutn");
							mySend(Commands.getButnComp, "compbutn");
							break;
                            #endregion
						}
					case 13:
                        { 
                            #region Read AGC, PreAmp, Att, AFGain
                            PollMeters();
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getDpdwAGC, "agcdrpdwn");
							mySend(Commands.getDpdwPreAmp, "predrpdwn");
							mySend(Commands.getDpdwAtt, "attdrpdwn");
							mySend(Commands.getAFGainsldr, "AF Gain");
							break;
                            #endregion
						}
					case 14:
						{
                            #region Read Freq, TX, AFGain, RFGain, SQL, NR
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getAFGainsldr, "AF Gain");
							mySend(Commands.getRFGainsldr, "RF Gain");
							mySend(Commands.getSQLsldr, "SQL");
							mySend(Commands.getNRsldr, "NR Level");
							break;
                            #endregion
						}
					case 15:
						{
                            #region Read PBT, RFPwr, shift, Roof
                            PollMeters();
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getPBTInsidesldr, "PBT Inside");
							mySend(Commands.getPBTOutsidesldr, "PBT Outside");
							mySend(Commands.getRFPwrsldr, "RF Power");
                            // The same roof-filter and APF guards as in step 6 apply here, now
                            // with labels.
                            if (RadioState.dropdown.ContainsKey("Roof Fltr") && RadioModel != Model.Icom7850)
                                mySend(Commands.getDpdwRoofFltr, "rooffltr");
                            else if (RadioState.dropdown.ContainsKey("Roof Fltr") && RadioModel == Model.Icom7850)
                                mySend(Commands.getDpdwRoofFltr7850, "rooffltr");
                            if (RadioState.dropdown.ContainsKey("APF"))
                                mySend(Commands.getDpdwAPF, "apf");
							break;
                            #endregion
						}
					case 16:
						{
                            #region Read Mic, MNF, Comp, Bal,
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getMicGainlsldr, "Mic Gain");
							mySend(Commands.getMNFsldr, "Notch");
							mySend(Commands.getCompsldr, "Comp Level");
							mySend(Commands.getBalsldr, "Bal");
							break;
                            #endregion
						}
                    case 17:
						{
                            #region Read NB, NRSldr, Tuner, Delay
                            PollMeters();
							mySend(Commands.getButnTX, "txbutn");
							mySend(Commands.getNBsldr, "NB Level");
							mySend(Commands.getNRsldr, "NR Level");
							mySend(Commands.getBKDlysldr, "BK-IN Delay");
							mySend(Commands.getButnQSK, "QSKbutn");
                            mySend(Commands.getButnTuner, "");
							break;
                            #endregion
						}
                    case 18:
						{
                            #region Read data butn, TX Width, FM to LSB, Ant
                            PollMeters();
							mySend(Commands.getFreq, "");
							mySend(Commands.getButnTX, "txbutn");
                            // The same three-way TX-width choice as in step 9, each branch
                            // labelled "txwidthdrpdwn" so replies to any variant can be handled
                            // under one name.
                            if (this.RadioModel == Model.Icom7000) // 7000
                                mySend(Commands.getDpdwTxWidth7000, "txwidthdrpdwn");
                            else if (this.RadioModel == Model.Icom7100 || this.RadioModel == Model.Icom7300 || this.RadioModel == Model.Icom9100 || this.RadioModel == Model.Icom9700
                                || this.RadioModel == Model.Icom7610 || this.RadioModel == Model.Icom7600)
                                mySend(Commands.getDpdwTxWidth7100, "txwidthdrpdwn");
                            else
                                mySend(Commands.getDpdwTxWidth, "txwidthdrpdwn");
                            if (this.RadioModel != Model.Icom7000)
                                mySend(Commands.getButnData, "databutton");
                            mySend(Commands.getDpdwAnt, "antdrpdwn");
                            mySend(Commands.getDpdwCTCSSTone, "ctssdrpdwn");
                            mySend(Commands.getButnXFC, "xfcbutn");

                            // The same per-model frames as step 9, all labelled "sidetone". Models
                            // with no case send no frame.
                            switch (RadioModel)
                            {
                                case Model.Icom746Pro:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x54 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom756ProII:
                                case Model.Icom756ProIII:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x04 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7000:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,21 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7100:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x01 ,51 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7200:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x03 ,0x05 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7300:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x01 ,88 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7410:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,104 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7600:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,36 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7610:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x02 ,37 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom7700:
                                case Model.Icom7850:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,35 ,0xFD }, "sidetone");
                                    break;
                                case Model.Icom7800:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,23 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom9100:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x00 ,149 ,0xFD}, "sidetone");
                                    break;
                                case Model.Icom9700:
                                    mySend(new byte[] {0xFE ,0xFE ,this.CiVAddress ,0xE0 ,0x1A ,0x05 ,0x02 ,33 ,0xFD}, "sidetone");
                                    break;
                            }
                            break;
                            #endregion
						}
					// Reached only when iPoll is past 18 (or at any unlisted value). Setting 9
					// here makes the increment below land on 10, so steady polling loops back to
					// its first step.
					default:
						iPoll = 9;
						break;
				}

                // This runs after every case, including case 9 and default, which set iPoll one
                // below the step they want next.
                iPoll++;
		}

        /// <summary>
        /// Poll the radio's meters (S-meter / TX meter), honouring PTT state so the
        /// radio's output is not interfered with while transmitting.
        /// </summary>
        private void PollMeters()
		{
			// PTT counts as active if DTR or RTS is configured for PTT and that pin is currently
			// asserted, or if the last TX button reading converts to true. Any one of these is
			// enough.
			bool pttActive = false;
			if (((this.DTRPinUsePTT && com.DtrEnable) || (this.RTSPinUsePTT && com.RtsEnable))
				|| Numeric.ToBool(RadioState.button["TX"]))
				pttActive = true;
			// We are not doing anything hence it is safe to get some meter data back
			if (!pttActive)
			{
				// When not transmitting, only the receive S-meter is queried, with the "smeter"
				// label.
				mySend(Commands.getSmeterA, "smeter");
			}
			else
			{
				// We are doing something, maybe TX, it is risky to request a lot of meter data unless it is already set to a supported meter
				if (RadioState.dropdown["Tx Mtr"] == "ALC" && this.Controls.Contains("alcmeter"))
					mySend(Commands.getALCmeter, "");
				else if (RadioState.dropdown["Tx Mtr"] == "Power" && this.Controls.Contains("pometer"))
					mySend(Commands.getPOmeter, "");
				else if (RadioState.dropdown["Tx Mtr"] == "Comp" && this.Controls.Contains("compmeter"))
					mySend(Commands.getCOMPmeter, "");
				else if (RadioState.dropdown["Tx Mtr"] == "SWR" && this.Controls.Contains("swrmeter"))
					mySend(Commands.getSWRmeter, "");
                else
				{
					// The selected meter is unsupported or unknown, so the meter display is set to
					// "No Meter" with 0 and 255 as its numbers and flagged for refresh.
					if (RadioState.smeter != "No Meter")
					{
						RadioState.smeter = "No Meter,0,255";
						RadioState.FlagDirty("smeter");
					}
				}
				// SWR and power are read on every transmitting poll. Each is skipped here only
				// when it is already the selected meter, so in that case it is not requested
				// twice. Example: "Tx Mtr" = "SWR" sends SWR once above, then only the labelled
				// power query here.
				if (RadioState.dropdown["Tx Mtr"] != "SWR")
					mySend(Commands.getSWRmeter, "swrmeter");
				if (RadioState.dropdown["Tx Mtr"] != "Power")
					mySend(Commands.getPOmeter, "pometer");
			}
		}

        /// <summary>
        /// Background thread that polls "transitory" controls whose values change
        /// independently of radio interaction (e.g. PBT cleared indicator, VFO/Split
        /// status, mode-dependent controls). Runs while the app is connected to the
        /// radio and stops when disconnected.
        /// </summary>
        private void PollTransitoryControls()
        {
            // The loop runs roughly once a second while the poller is running, a radio state
            // exists, the radio is connected and RadioSetState is set. When any of these fails,
            // the loop ends after its current pass.
            while (isRunning && RadioState != null && RadioState.isConnected && RadioSetState != null)
            {
                #region PB Clr button
                // The PB Clr indicator is derived from the two PBT sliders. FM clears both
                // sliders, and AM clears only the outside slider. Every write below is guarded by
                // a comparison, so dirty flags are raised only when a value actually changes.
                if (!RadioState.dropdown["Mode"].Contains ("FM") && !RadioState.dropdown["Mode"].Contains ("AM"))
				{
					string pbtCenter = "";
					// The "centred" slider value is "0128" in most cases. The exception is CW mode
					// with the "Wide" filter on the two models in the first case, which use
					// "0189". PB Clr is turned on whenever either slider differs from that value.
					if (RadioState.dropdown["Mode"].Contains ("CW") && RadioState.dropdown["Filter"] == "Wide")
					{
						switch (RadioModel)
						{
							case Model.Icom756ProIII: 
							case Model.Icom7600: 
								pbtCenter = "0189";
								break;
							default:
								pbtCenter = "0128";
								break;
						}
					}
					else
						pbtCenter = "0128";
					// If both PBT are centred, the PB Clr button should be disabled. Otherwise should be enabled
					if (RadioState.slider["PBT Inside"] == pbtCenter && RadioState.slider["PBT Outside"] == pbtCenter)
					{
						// Both sliders are centred, so PB Clr is turned off. The check against "1"
						// avoids flagging the button on every pass.
						if (RadioState.button["PB Clr"] == "1")
						{
							RadioState.button["PB Clr"] = "0";
							RadioState.FlagDirtyButton("PB Clr");
						}
					}
					else
					{
						// At least one slider is off centre, so PB Clr is turned on, but only if
						// it currently reads "0".
						if (RadioState.button["PB Clr"] == "0")
						{
							RadioState.button["PB Clr"] = "1";
							RadioState.FlagDirtyButton("PB Clr");
						}
					}
				}
				else if (RadioState.dropdown["Mode"].Contains ("FM"))
				{
					// In FM both PBT sliders are forced to "0128" and PB Clr is forced off,
					// whatever the radio last reported.
					if (RadioState.slider["PBT Inside"] != "0128")
					{
						RadioState.slider["PBT Inside"] = "0128"; 
						RadioState.FlagDirtySlider("PBT Inside");
					}
					if (RadioState.slider["PBT Outside"] != "0128")
					{
						RadioState.slider["PBT Outside"] = "0128"; 
						RadioState.FlagDirtySlider("PBT Outside");
					}
					// PB Clr is cleared last, after both sliders are centred, so the FM branch
					// leaves all three values consistent in one pass.
					if (RadioState.button["PB Clr"] == "1")
					{
						RadioState.button["PB Clr"] = "0";
						RadioState.FlagDirtyButton("PB Clr");
					}
				}
				// AM Outside filter is not adjustable.
				else if (RadioState.dropdown["Mode"].Contains ("AM"))
				{
					// In AM only the outside slider is forced to centre. The inside slider stays
					// adjustable and alone decides PB Clr below.
					if (RadioState.slider["PBT Outside"] != "0128")
					{
						RadioState.slider["PBT Outside"] = "0128"; 
						RadioState.FlagDirtySlider("PBT Outside");
					}
					// Inside filter
					if (RadioState.slider["PBT Inside"] == "0128")
					{
						// These checks use != rather than == so that any value other than "0" or
						// "1" is also overwritten.
						if (RadioState.button["PB Clr"] != "0")
						{
							RadioState.button["PB Clr"] = "0"; 
							RadioState.FlagDirtyButton("PB Clr");
						}
					}
					else
					{
						if (RadioState.button["PB Clr"] != "1")
						{
							RadioState.button["PB Clr"] = "1"; 
							RadioState.FlagDirtyButton("PB Clr");
						}
					}
				}
				#endregion
				// Also set the Status VFO indicator
				#region Both VFOA/B and Main/Sub, Split, VFO indicator
				// VFO A / Main
				if (RadioState.button["Split"] == "1" && RadioState.status["Split"] == "False")
				{
					// The Split status follows the Split button: button "1" with status "False"
					// sets the status to "True".
					RadioState.status["Split"] = "True";
					RadioState.FlagDirtyStatus("Split");
				}
				// VFO B / Sub
				if (RadioState.button["Split"] == "0" && RadioState.status["Split"] == "True")
				{
					// When Split turns off, the repeater shift is also reset to "Simplex", except
					// on the two models excluded below.
					RadioState.status["Split"] = "False";
					RadioState.FlagDirtyStatus("Split");
					if (RadioModel != Model.Icom7000 && RadioModel != Model.Icom706MkIIG)
					{
						if (RadioState.dropdown["Repeater Shift"] != "Simplex")
						{
							RadioState.dropdown["Repeater Shift"] = "Simplex";
							RadioState.FlagDirtyDropdown("Repeater Shift");
						}
					}
				}
				// Radios which do not support A=B simply by setting the two VFOs into the same band/freq/mode/filter
				switch (this.RadioModel)
				{
                    // The models listed here use Main/Sub naming. All other models take the
                    // default branch with A/B naming. Both branches follow the same pattern,
                    // driven by CurrentVFO.
                    case Model.Icom756:
                    case Model.Icom756Pro:
                    case Model.Icom756ProII:
                    case Model.Icom7800:
                    case Model.Icom756ProIII:
                    case Model.Icom7600:
                    case Model.Icom7850:
                    case Model.Icom7610:
						#region Main/Sub VFO
						// M=S and M/S are cleared on each pass, so they act as momentary buttons
						// that return to "0" within about a second of being set.
						if (RadioState.button["M=S"] == "1")
						{
							RadioState.button["M=S"] = "0";
							RadioState.FlagDirtyButton("M=S");
						}
						if (RadioState.button["M/S"] == "1")
						{
							RadioState.button["M/S"] = "0";
							RadioState.FlagDirtyButton("M/S");
						}
						// When CurrentVFO is "A", Main is shown active and Sub inactive, in both
						// the status and the button sets. Any CurrentVFO other than "A" or "B"
						// leaves all four values unchanged.
						if (CurrentVFO == "A")
						{
							// Main VFO
							if (RadioState.status["Main VFO"] == "False")
							{
								RadioState.status["Main VFO"] = "True";
								RadioState.FlagDirtyStatus("Main VFO");
							}
							if (RadioState.status["Sub VFO"] == "True")
							{
								RadioState.status["Sub VFO"] = "False";
								RadioState.FlagDirtyStatus("Sub VFO");
							}
							if (RadioState.button["Sub"] == "1")
							{
								RadioState.button["Sub"] = "0";
								RadioState.FlagDirtyButton("Sub");
							}
							if (RadioState.button["Main"] == "0")
							{
								RadioState.button["Main"] = "1";
								RadioState.FlagDirtyButton("Main");
							}
						}
						// This mirrors the "A" case with the roles swapped, so that Sub is shown
						// active.
						if (CurrentVFO == "B")
						{
							if (RadioState.status["Main VFO"] == "True")
							{
								RadioState.status["Main VFO"] = "False";
								RadioState.FlagDirtyStatus("Main VFO");
							}
							if (RadioState.status["Sub VFO"] == "False")
							{
								RadioState.status["Sub VFO"] = "True";
								RadioState.FlagDirtyStatus("Sub VFO");
							}
							if (RadioState.button["Sub"] == "0")
							{
								RadioState.button["Sub"] = "1";
								RadioState.FlagDirtyButton("Sub");
							}
							if (RadioState.button["Main"] == "1")
							{
								RadioState.button["Main"] = "0";
								RadioState.FlagDirtyButton("Main");
							}
						}
						// Dual Watch
						if (DualWatchOn && RadioState.status["Dual Watch"] == "False")
						{
							// The Dual Watch status follows DualWatchOn in both directions and is
							// flagged only when it flips.
							RadioState.status["Dual Watch"] = "True";
							RadioState.FlagDirtyStatus("Dual Watch");
						}
						else if (!DualWatchOn && RadioState.status["Dual Watch"] == "True")
						{
							RadioState.status["Dual Watch"] = "False";
							RadioState.FlagDirtyStatus("Dual Watch");
						}
						#endregion
						break;
				//Most other radios have the A/B and A=B
					default:
						#region VFO A/B
						// A=B and A/B are cleared on each pass, the same momentary behaviour as
						// M=S and M/S on the Main/Sub models.
						if (RadioState.button["A=B"] == "1")
						{
							RadioState.button["A=B"] = "0";
							RadioState.FlagDirtyButton("A=B");
						}
						if (RadioState.button["A/B"] == "1")
						{
							RadioState.button["A/B"] = "0";
							RadioState.FlagDirtyButton("A/B");
						}
						// When CurrentVFO is "A", VFO A is marked on and VFO B off, in both the
						// status and the button sets.
						if (CurrentVFO == "A")
						{
							if (RadioState.status["VFO A"] == "False")
							{
								RadioState.status["VFO A"] = "True";
								RadioState.FlagDirtyStatus("VFO A");
							}
							if (RadioState.status["VFO B"] == "True")
							{
								RadioState.status["VFO B"] = "False";
								RadioState.FlagDirtyStatus("VFO B");
							}
							if (RadioState.button["VFO B"] == "1")
							{
								RadioState.button["VFO B"] = "0";
								RadioState.FlagDirtyButton("VFO B");
							}
							if (RadioState.button["VFO A"] == "0")
							{
								RadioState.button["VFO A"] = "1";
								RadioState.FlagDirtyButton("VFO A");
							}
						}
						// The "B" case sets the opposite values from the "A" case above.
						if (CurrentVFO == "B")
						{
							if (RadioState.status["VFO A"] == "True")
							{
								RadioState.status["VFO A"] = "False";
								RadioState.FlagDirtyStatus("VFO A");
							}
							if (RadioState.status["VFO B"] == "False")
							{
								RadioState.status["VFO B"] = "True";
								RadioState.FlagDirtyStatus("VFO B");
							}
							if (RadioState.button["VFO B"] == "0")
							{
								RadioState.button["VFO B"] = "1";
								RadioState.FlagDirtyButton("VFO B");
							}
							if (RadioState.button["VFO A"] == "1")
							{
								RadioState.button["VFO A"] = "0";
								RadioState.FlagDirtyButton("VFO A");
							}
						}
						#endregion
						break;
				}
				#endregion
				// Tuning
				if (GetCurrentFrequency() > 60000000 && _isTuning)
				{
					// The tuning flag and the Tune button are cleared together once the current
					// frequency is above 60000000. Below that, an active tune is left as it is.
					_isTuning = false;
					RadioState.button["Tune"] = "0";
					RadioState.FlagDirtyButton("Tune");
				}
                // The roughly one-second wait is split into ten 100 ms sleeps that each check
                // isRunning, so a stop request ends the thread within about 100 ms instead of a
                // full second.
                for (int i = 0; isRunning && i < 10; i++)
                {
                    Thread.Sleep(100);
                }
			}
			// The field is cleared only after the loop has ended, so a null pollTransitory means
			// no transitory loop is still running.
			pollTransitory = null;
		}

        /// <summary>
        /// Serial port event handler: invoked when data is received from the radio.
        /// Reads each CI-V response up to its end marker and parses it.
        /// </summary>
        private void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// The handler does nothing if the port object is already gone. The same null check is
			// repeated inside the loop because the port can be cleared while replies are still
			// being read.
			if (com != null)
			{
				// The whole read-and-parse loop holds _sendPollLock, so Poll's locked mode
				// switches cannot run in the middle of a reply being parsed.
				lock (_sendPollLock)
				{
					try
					{
						// Frames are read one after another until no bytes remain, so several
						// replies arriving in one event are all handled.
						while (com != null && com.BytesToRead > 0)
						{
							if (com != null)
							{
								com.ClearBuffer(readbuffer);
								// readbuffer is cleared first so nothing from an earlier frame
								// remains in it. ReadTo reads up to the 0xFD end byte, limited by
								// the buffer length and the port's read timeout. A count of 0
								// skips this pass.
								int count = com.ReadTo(readbuffer, (byte)0xFD, readbuffer.Length, com.ReadTimeout);
								if (count != 0)
								{
									// The frame is copied into an array of exactly count bytes, so
									// ParseCommand and the error message see only this frame and
									// none of the rest of readbuffer.
									byte[] buffer = new byte[count];
									Array.Copy(readbuffer, buffer, count);
									// The last byte is set to 0xFD so the copied frame always ends
									// with the end marker, whatever ReadTo left in that position.
									buffer[count - 1] = 0xFD;
									try
									{
										// A frame is parsed only if it has more than four bytes,
										// starts with two 0xFE bytes and has CiVAddress in its
										// fourth byte. Frames whose fifth byte is 0xFA or 0xFB are
										// skipped and not parsed.
										if (buffer.Length > 4 && buffer[3] == CiVAddress
											&& buffer[4] != 0xFA && buffer[4] != 0xFB
											&& buffer[0] == 0xFE && buffer[0] == buffer[1])
										{ // Valid data received from radio
											// LastDataReceived is updated only for frames that
											// pass the checks above, so rejected frames do not
											// count as radio activity.
											LastDataReceived = DateTime.Now;

											ParseCommand(buffer);
										}
									}
									catch (Exception ex) {
										// A parse failure is reported with the message and a hex
										// dump of the frame. The outer loop keeps going, so one
										// bad frame does not block the replies that follow it.
										RadioState.FlagInfo("Exception :" + ex.Message + " | Command -->" + ComPort.ByteArrayToHexString(buffer));
									}
								}
							}
						}
					}
					catch (Exception) {
						// Read errors are swallowed here, which ends the loop for this event. The
						// assignment just after the catch also runs, so dataRecvd is true whether
						// or not the read threw.
						dataRecvd = true;
					}
					// dataRecvd is set inside the lock once all pending bytes have been handled or
					// the read has failed.
					dataRecvd = true;
				}
			}
		}
	}
}
