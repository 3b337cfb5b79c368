/*
 * Decodes reply frames from the radio into the shared RadioState. ParseCommand picks a handler by
 * the command byte at index 4 and, for grouped commands, by the subcommand byte at index 5. It
 * then calls one of the small Parse helpers below, which turn payload bytes into display strings
 * and return false for bytes they reject, so the caller leaves that field alone. A value is
 * written to RadioState and flagged dirty only when it differs from the stored one, and each
 * handled control adds its token to Controls the first time it is seen. Frequency replies also
 * keep state across calls in _origFrequency, _origFrequencyB and _didSwapVFO, so the A and B
 * displays can be swapped while transmitting and restored afterwards.
 */
using System;

namespace IXVALIN
{
	public partial class ICOM : IDisposable
	{
		/// <summary>
		/// Dispatches one reply frame. data_in must hold at least five bytes, because index 4 is
		/// read before any check. Deeper indexes are read inside the helpers, which catch their own
		/// range errors. Each case ends in break or return, so one frame updates at most one group
		/// of fields.
		/// </summary>
		private void ParseCommand(byte[] data_in)
		{
			// Shared out-target for every helper call below. Each call reassigns it, so no value
			// carries over between cases.
			string answer = "";

			switch (data_in[4])
			{
				case 0x00:
				case 0x03:
				case 0x05:
					// A non-empty FreqDisplayError replaces the displayed frequency and ends the
					// method before any parsing. The stored original frequencies therefore keep
					// their last good values until the error clears.
					if (FreqDisplayError != "")
					{
						if (RadioState.frequency != FreqDisplayError) { RadioState.frequency = FreqDisplayError; RadioState.FlagDirty("frequency"); }
						// The B display is overwritten only when the error text is exactly
						// "LOCKED". Any other error leaves frequencyB showing its last value.
						if ((RadioState.frequencyB != FreqDisplayError) && FreqDisplayError == "LOCKED")
						{ RadioState.frequencyB = FreqDisplayError; RadioState.FlagDirty("frequencyB"); }
						return;
					}
					else
					{
						// swap freqA and freqB on TX; radios using a repeater shift report the TX frequency instead
						if (Numeric.ToBool(RadioState.button["TX"]))
						{
							// While TX is on, every branch of this switch returns. The normal
							// parsing at the end of the method therefore runs only when not
							// transmitting.
							switch (RadioModel)
							{
								case Model.Icom706MkIIG:
								case Model.Icom910:
								case Model.Icom746Pro:
								case Model.Icom7000:
								case Model.Icom9100:
								case Model.Icom7100:
								case Model.Icom9700:
									// For the listed models with a repeater shift active, the
									// reading is the transmit frequency. It goes straight onto the
									// current VFO's display and is also stored as that VFO's
									// original. With "Simplex" selected, nothing is parsed during
									// TX.
									if (RadioState.dropdown["Repeater Shift"] != "Simplex")
									{
										if (CurrentVFO == "A")
										{
											if (ParseFreq(data_in, out answer))
											{ //store Tx frequency
												_origFrequency = answer; if (answer != RadioState.frequency) { RadioState.frequency = answer; RadioState.FlagDirty("frequency"); } // parse Tx frequency
											}
										}
										else
										{
											if (ParseFreq(data_in, out answer))
											{ //store Tx frequency
												_origFrequencyB = answer; if (answer != RadioState.frequencyB) { RadioState.frequencyB = answer; RadioState.FlagDirty("frequencyB"); } // parse Tx frequency
											}
										}
										// Clearing the flag stops the receive branch below from
										// later restoring older values over the ones just stored.
										_didSwapVFO = false;
									}
									return;

								// For all other models the incoming reading is not parsed during
								// TX. The stored originals are swapped across the two displays
								// instead, and _didSwapVFO records that a restore is due.
								default:
									// Without split, the swap happens only when B is current, the
									// display does not already show B's stored value, and the
									// state has no "Main" button.
									if (!Numeric.ToBool(RadioState.button["Split"]))
									{
										// was on B, TX on B was requested, correct by flipping freq
										if ((CurrentVFO == "B") && (RadioState.frequency != _origFrequencyB) && //make sure not TXing on SubRX
											!RadioState.button.ContainsKey("Main")) //to make sure we dont break other radios
										{
											RadioState.frequency = _origFrequencyB;
											RadioState.FlagDirty("frequency");
											RadioState.frequencyB = _origFrequency;
											RadioState.FlagDirty("frequencyB");

											_didSwapVFO = true;
										}
									}
									else
									{
										// With split, a radio state that has a "Main" button swaps
										// whenever the display differs from B's stored value.
										// Without "Main", the swap happens only when A is current.
										if (RadioState.button.ContainsKey("Main"))
										{
											if (RadioState.frequency != _origFrequencyB)
											{
												RadioState.frequency = _origFrequencyB;
												RadioState.FlagDirty("frequency");
												RadioState.frequencyB = _origFrequency;
												RadioState.FlagDirty("frequencyB");
												_didSwapVFO = true;
											}
										}
										else
										{
											if (CurrentVFO == "A")
											{
												if (RadioState.frequency != _origFrequencyB)
												{
													RadioState.frequency = _origFrequencyB;
													RadioState.FlagDirty("frequency");
													RadioState.frequencyB = _origFrequency;
													RadioState.FlagDirty("frequencyB");
													_didSwapVFO = true;
												}
											}
										}
									}
									return;
							}
						}
						else // not Tx
						{
							// Runs on the first frequency frame after TX ends. It puts both pre-TX
							// originals back before the new reading is parsed, so the reading then
							// overwrites only the current VFO's display.
							if (_didSwapVFO)
							{
								// just TXed and need to swap these values back
								RadioState.frequency = _origFrequency;
								RadioState.frequencyB = _origFrequencyB;
								RadioState.FlagDirty("frequency");
								RadioState.FlagDirty("frequencyB");
								_didSwapVFO = false;
							}
						}

						// normal stuff
						if (CurrentVFO == "A")
						{
							// The reading belongs to the current VFO and is always stored as its
							// original, even when the display already matches, so the TX swap has
							// fresh values. Example: with A current and a reading of "14074000",
							// _origFrequency becomes "14074000", and frequency is flagged only if
							// it was different.
							if (ParseFreq(data_in, out answer))
							{ //store frequency
								_origFrequency = answer; if (answer != RadioState.frequency) { RadioState.frequency = answer; RadioState.FlagDirty("frequency"); } // parse frequency
							}
						}
						else
						{
							if (ParseFreq(data_in, out answer))
							{ //store frequency
								_origFrequencyB = answer; if (answer != RadioState.frequencyB) { RadioState.frequencyB = answer; RadioState.FlagDirty("frequencyB"); } // parse frequency
							}
						}
					}
					break;

				case 0x01:
				case 0x04:
				case 0x06:
					// Mode comes from byte 5 and filter from byte 6 of the same frame. They are
					// parsed independently, so a rejected filter byte still lets a valid mode
					// through.
					if (ParseMode(data_in, out answer))
					{ if (answer != RadioState.dropdown["Mode"]) { RadioState.dropdown["Mode"] = answer; RadioState.FlagDirtyDropdown("Mode"); } }
					if (ParseFilter(data_in, out answer))
					{ if (answer != RadioState.dropdown["Filter"]) { RadioState.dropdown["Filter"] = answer; RadioState.FlagDirtyDropdown("Filter"); } }
					break;

				case 0x15:
					// Every meter writes the single smeter field, so the most recent accepted
					// meter frame decides what is shown.
					switch (data_in[5])
					{
						case 0x02:
							// Controls is a space-separated token list built up as replies arrive.
							// The Contains check keeps each token from being appended twice.
							if (Controls.Contains("smeter") == false) Controls = Controls + "smeter ";
							if (ParseMeterS(data_in, out answer))
							{ if (answer != RadioState.smeter) { RadioState.smeter = answer; RadioState.FlagDirty("smeter"); } }
							break;
						case 0x11:
							if (Controls.Contains("pometer") == false) Controls = Controls + "pometer ";
							if (ParseMeterPwr(data_in, out answer))
							{
								if (!Numeric.ToBool(RadioState.button["TX"])) { return; }
								if (answer != RadioState.smeter && RadioState.dropdown["Tx Mtr"] == "Power") { RadioState.smeter = answer; RadioState.FlagDirty("smeter"); }
							}
							break;
						case 0x12:
							if (Controls.Contains("swrmeter") == false) Controls = Controls + "swrmeter ";
							if (ParseMeterSWR(data_in, out answer))
							{
								if (!Numeric.ToBool(RadioState.button["TX"])) { return; }
								if (answer != RadioState.smeter && RadioState.dropdown["Tx Mtr"] == "SWR") { RadioState.smeter = answer; RadioState.FlagDirty("smeter"); }
							}
							break;
						case 0x13:
							if (Controls.Contains("alcmeter") == false) Controls = Controls + "alcmeter ";
							// ALC and compression readings overwrite smeter whatever the TX state
							// or the "Tx Mtr" selection.
							if (ParseAlcMmeter(data_in, out answer))
							{ if (answer != RadioState.smeter) { RadioState.smeter = answer; RadioState.FlagDirty("smeter"); } }
							break;
						case 0x14:
							if (Controls.Contains("compmeter") == false) Controls = Controls + "compmeter ";
							if (ParseMeterComp(data_in, out answer))
							{ if (answer != RadioState.smeter) { RadioState.smeter = answer; RadioState.FlagDirty("smeter"); } }
							break;
					}
					break;

				case 0x1C:
					switch (data_in[5])
					{
						case 0x00:
							if (Controls.Contains("txbutn") == false) Controls = Controls + "txbutn ";
							// the TX readback is ignored while in Test mode
							if (RadioState.button["Test"] != "1" && !TxError && ParseButnTx(data_in, out answer))
							{
								if (answer != RadioState.button["TX"])
								{
									RadioState.button["TX"] = answer; RadioState.FlagDirtyButton("TX");
									// TXd changes only together with TX. SetFrontMicrophone runs
									// only on a change to "0", and only when FrontMicDisabled is
									// set.
									if (RadioState.button["TXd"] != answer)
									{
										RadioState.button["TXd"] = answer; RadioState.FlagDirtyButton("TXd");
										//the radio may revert to the back microphone after TX
										if (answer == "0" && FrontMicDisabled) SetFrontMicrophone();
									}
								}
							}
							break;

						case 0x01:
							if (Controls.Contains("atubutn") == false) Controls = Controls + "atubutn ";
							// One frame carries both the tune state and the tuner state. ParseTune
							// also updates _isTuning and depends on the current frequency.
							if (ParseTune(data_in, out answer))
							{ if (answer != RadioState.button["Tune"]) { RadioState.button["Tune"] = answer; RadioState.FlagDirtyButton("Tune"); } }
							if (ParseAntTuner(data_in, out answer))
							{ if (answer != RadioState.button["ATU"]) { RadioState.button["ATU"] = answer; RadioState.FlagDirtyButton("ATU"); } }
							break;

						case 0x02:
							if (Controls.Contains("xfcbutn") == false) Controls = Controls + "xfcbutn ";
							if (ParseXFCButn(data_in, out answer))
							{ if (answer != RadioState.button["XFC"]) { RadioState.button["XFC"] = answer; RadioState.FlagDirtyButton("XFC"); } }
							break;
					}
					break;

				case 0x16:
					// Most subcommands here are on/off switches. ParseHex16Button reads them as
					// the decimal text of byte 6.
					switch (data_in[5])
					{
						case 0x22:
							if (Controls.Contains("nbbutn") == false) Controls = Controls + "nbbutn ";
							if (ParseHex16Button(data_in, out answer))
							{ if (answer != RadioState.button["NB"]) { RadioState.button["NB"] = answer; RadioState.FlagDirtyButton("NB"); } }
							break;
						case 0x32:
							if (Controls.Contains("apf") == false) Controls = Controls + "apf ";
							if (ParseDropDownAPF(data_in, out answer))
							{ if (answer != RadioState.dropdown["APF"]) { RadioState.dropdown["APF"] = answer; RadioState.FlagDirtyDropdown("APF"); } }
							break;
						case 0x40:
							if (Controls.Contains("nrbutn") == false) Controls = Controls + "nrbutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["NR"]) { RadioState.button["NR"] = answer; RadioState.FlagDirtyButton("NR"); }
							}
							break;
						case 0x41:
							if (Controls.Contains("anfbutn") == false) Controls = Controls + "anfbutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["ANF"]) { RadioState.button["ANF"] = answer; RadioState.FlagDirtyButton("ANF"); }
							}
							break;
						case 0x45:
							if (Controls.Contains("monbutn") == false) Controls = Controls + "monbutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["Mon"]) { RadioState.button["Mon"] = answer; RadioState.FlagDirtyButton("Mon"); }
							}
							break;
						case 0x47:
							if (Controls.Contains("QSKbutn") == false) Controls = Controls + "QSKbutn ";
							if (ParseDpdwQSK(data_in, out answer))
							{ if (answer != RadioState.dropdown["Break In"]) { RadioState.dropdown["Break In"] = answer; RadioState.FlagDirtyDropdown("Break In"); } }
							break;
						case 0x48:
							if (Controls.Contains("mnfbutn") == false) Controls = Controls + "mnfbutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["MNF"]) { RadioState.button["MNF"] = answer; RadioState.FlagDirtyButton("MNF"); }
							}
							break;
						case 0x50:
							if (Controls.Contains("lockbutn") == false) Controls = Controls + "lockbutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["Lock"]) { RadioState.button["Lock"] = answer; RadioState.FlagDirtyButton("Lock"); }
							}
							break;
						case 0x55:
							if (Controls.Contains("rooffltr") == false) Controls = Controls + "rooffltr ";
							// Writes the "Roof Fltr" dropdown, as the 0x1A/0x09 path below does.
							if (ParseRoofFltr(data_in, out answer))
							{ if (answer != RadioState.dropdown["Roof Fltr"]) { RadioState.dropdown["Roof Fltr"] = answer; RadioState.FlagDirtyDropdown("Roof Fltr"); } }
							break;
						case 0x42:
							if (Controls.Contains("tonebutn") == false) Controls = Controls + "tonebutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["Tone"]) { RadioState.button["Tone"] = answer; RadioState.FlagDirtyButton("Tone"); }
							}
							break;
						case 0x43:
							if (Controls.Contains("tsqlbutn") == false) Controls = Controls + "tsqlbutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["TSQL"]) { RadioState.button["TSQL"] = answer; RadioState.FlagDirtyButton("TSQL"); }
							}
							break;
						case 0x44:
							if (Controls.Contains("compbutn") == false) Controls = Controls + "compbutn ";
							if (ParseHex16Button(data_in, out answer))
							{
								if (answer != RadioState.button["Comp"]) { RadioState.button["Comp"] = answer; RadioState.FlagDirtyButton("Comp"); }
							}
							break;
						case 0x12:
							if (Controls.Contains("agcdrpdwn") == false) Controls = Controls + "agcdrpdwn ";
							if (ParseAGC(data_in, out answer))
							{ if (answer != RadioState.dropdown["AGC"]) { RadioState.dropdown["AGC"] = answer; RadioState.FlagDirtyDropdown("AGC"); } }
							break;
						case 0x02:
							if (Controls.Contains("predrpdwn") == false) Controls = Controls + "predrpdwn ";
							if (ParsePreAmp(data_in, out answer))
							{ if (answer != RadioState.dropdown["Pre Amp"]) { RadioState.dropdown["Pre Amp"] = answer; RadioState.FlagDirtyDropdown("Pre Amp"); } }
							break;
						case 0x58:
							// TX bandwidth is taken from this subcommand only on the listed
							// models; any other model ignores it. The model tested in the
							// 0x1A/0x06 case reads it from there instead.
							if (RadioModel == Model.Icom7100 || RadioModel == Model.Icom7300 || RadioModel == Model.Icom9100 || RadioModel == Model.Icom9700 || RadioModel == Model.Icom7610 || RadioModel == Model.Icom7600)
							{
								if (Controls.Contains("txwidthdrpdwn") == false) Controls = Controls + "txwidthdrpdwn ";
								if (ParseTxWidth(data_in, out answer))
								{ if (answer != RadioState.dropdown["Tx BW"]) { RadioState.dropdown["Tx BW"] = answer; RadioState.FlagDirtyDropdown("Tx BW"); } }
							}
							break;
					}
					break;

				case 0x11:
					if (Controls.Contains("attdrpdwn") == false) Controls = Controls + "attdrpdwn ";
					// The attenuator value sits at byte 5, not byte 6 as in most other replies.
					if (ParseAttenuator(data_in, out answer))
					{ if (answer != RadioState.dropdown["ATT"]) { RadioState.dropdown["ATT"] = answer; RadioState.FlagDirtyDropdown("ATT"); } }
					break;

				case 0x14:
					switch (data_in[5])
					{
						case 0x01:
							// Each level frame passes its slider name to ParseHex14Slider along
							// with the frame, and the result is stored under that same name.
							if (ParseHex14Slider(data_in, "AF Gain", out answer))
							{ if (answer != RadioState.slider["AF Gain"]) { RadioState.slider["AF Gain"] = answer; RadioState.FlagDirtySlider("AF Gain"); } }
							break;

						case 0x02:
							if (ParseHex14Slider(data_in, "RF Gain", out answer))
							{ if (answer != RadioState.slider["RF Gain"]) { RadioState.slider["RF Gain"] = answer; RadioState.FlagDirtySlider("RF Gain"); } }
							break;

						case 0x03:
							if (ParseHex14Slider(data_in, "SQL", out answer))
							{ if (answer != RadioState.slider["SQL"]) { RadioState.slider["SQL"] = answer; RadioState.FlagDirtySlider("SQL"); } }
							break;

						case 0x06:
							if (ParseHex14Slider(data_in, "NR Level", out answer))
							{ if (answer != RadioState.slider["NR Level"]) { RadioState.slider["NR Level"] = answer; RadioState.FlagDirtySlider("NR Level"); } }
							break;

						case 0x07:
							if (ParseHex14Slider(data_in, "PBT Inside", out answer))
							{ if (answer != RadioState.slider["PBT Inside"]) { RadioState.slider["PBT Inside"] = answer; RadioState.FlagDirtySlider("PBT Inside"); } }
							// The "PBT Outside" token is registered when an inside reading
							// arrives, not when the outside reading arrives.
							if (Controls.Contains("PBT Outside") == false) Controls = Controls + "PBT Outside ";
							break;

						case 0x08:
							if (ParseHex14Slider(data_in, "PBT Outside", out answer))
							{ if (answer != RadioState.slider["PBT Outside"]) { RadioState.slider["PBT Outside"] = answer; RadioState.FlagDirtySlider("PBT Outside"); } }
							break;

						case 0x0A:
							if (ParseHex14Slider(data_in, "RF Power", out answer))
							{ if (answer != RadioState.slider["RF Power"]) { RadioState.slider["RF Power"] = answer; RadioState.FlagDirtySlider("RF Power"); } }
							break;

						case 0x0B:
							if (ParseHex14Slider(data_in, "Mic Gain", out answer))
							{ if (answer != RadioState.slider["Mic Gain"]) { RadioState.slider["Mic Gain"] = answer; RadioState.FlagDirtySlider("Mic Gain"); } }
							break;

						case 0x0D:
							if (ParseHex14Slider(data_in, "Notch", out answer))
							{ if (answer != RadioState.slider["Notch"]) { RadioState.slider["Notch"] = answer; RadioState.FlagDirtySlider("Notch"); } }
							break;

						case 0x0E:
							if (ParseHex14Slider(data_in, "Comp Level", out answer))
							{ if (answer != RadioState.slider["Comp Level"]) { RadioState.slider["Comp Level"] = answer; RadioState.FlagDirtySlider("Comp Level"); } }
							break;

						case 0x10:
							if (ParseHex14Slider(data_in, "Bal", out answer))
							{ if (answer != RadioState.slider["Bal"]) { RadioState.slider["Bal"] = answer; RadioState.FlagDirtySlider("Bal"); } }
							break;

						case 0x12:
							if (ParseHex14Slider(data_in, "NB Level", out answer))
							{ if (answer != RadioState.slider["NB Level"]) { RadioState.slider["NB Level"] = answer; RadioState.FlagDirtySlider("NB Level"); } }
							break;

						case 0x0F:
							if (ParseHex14Slider(data_in, "BK-IN Delay", out answer))
							{ if (answer != RadioState.slider["BK-IN Delay"]) { RadioState.slider["BK-IN Delay"] = answer; RadioState.FlagDirtySlider("BK-IN Delay"); } }
							break;
					}
					break;

				case 0x1A:
					switch (data_in[5])
					{
						case 0x06:
							// Subcommand 0x06 carries TX bandwidth for this one model and the Data
							// button state for every other model.
							if (RadioModel == Model.Icom7000)
							{
								if (Controls.Contains("txwidthdrpdwn") == false) Controls = Controls + "txwidthdrpdwn ";
								if (ParseTxWidth(data_in, out answer))
								{ if (answer != RadioState.dropdown["Tx BW"]) { RadioState.dropdown["Tx BW"] = answer; RadioState.FlagDirtyDropdown("Tx BW"); } }
							}
							else
							{
								if (Controls.Contains("databutton") == false) Controls = Controls + "databutton ";
								if (ParseDataMode(data_in, out answer))
								{ if (answer != RadioState.button["Data"]) { RadioState.button["Data"] = answer; RadioState.FlagDirtyButton("Data"); } }
							}
							break;

						case 0x07:
							if (Controls.Contains("txwidthdrpdwn") == false) Controls = Controls + "txwidthdrpdwn ";
							if (ParseTxWidth(data_in, out answer))
							{ if (answer != RadioState.dropdown["Tx BW"]) { RadioState.dropdown["Tx BW"] = answer; RadioState.FlagDirtyDropdown("Tx BW"); } }
							break;

						case 0x09:
							if (Controls.Contains("rooffltr") == false) Controls = Controls + "rooffltr ";
							if (ParseRoofFltr(data_in, out answer))
							{ if (answer != RadioState.dropdown["Roof Fltr"]) { RadioState.dropdown["Roof Fltr"] = answer; RadioState.FlagDirtyDropdown("Roof Fltr"); } }
							break;

						case 0x05:
							if (Controls.Contains("sidetone") == false) Controls = Controls + "sidetone ";
							if (ParseSidetone(data_in, out answer))
							{ if (answer != RadioState.slider["Sidetone"]) { RadioState.slider["Sidetone"] = answer; RadioState.FlagDirtySlider("Sidetone"); } }
							break;
					}
					break;

				case 0x12:
					if (Controls.Contains("antdrpdwn") == false) Controls = Controls + "antdrpdwn ";
					if (ParseAntenna(data_in, out answer))
					{ if (answer != RadioState.dropdown["Antenna"]) { RadioState.dropdown["Antenna"] = answer; RadioState.FlagDirtyDropdown("Antenna"); } }
					break;

				case 0x1b:
					if (Controls.Contains("ctssdrpdwn") == false) Controls = Controls + "ctssdrpdwn ";
					if (ParseCTCSSTone(data_in, out answer))
					{ if (answer != RadioState.dropdown["CTCSS"]) { RadioState.dropdown["CTCSS"] = answer; RadioState.FlagDirtyDropdown("CTCSS"); } }
					break;

				default:
					// Unhandled command bytes are only logged as a hex dump; no state changes.
					Console.WriteLine("Invalid Data : " + ComPort.ByteArrayToHexString(data_in));
					break;
			}
		}

		// Take an input message and parse out the frequency
		private bool ParseFreq(byte[] data, out string freq)
		{
			// Starts empty so that each byte's two hex digits can be appended in turn.
			freq = "";

			try
			{
				// The frequency arrives low byte first, so reading from the highest index down and
				// printing each byte as two hex digits yields the decimal digits when each byte
				// holds two BCD digits. Example: bytes 5..9 = 00 50 07 14 00 give
				// "00"+"14"+"07"+"50"+"00" = "0014075000", which is trimmed to "14075000". This
				// model reads four bytes (5..8); all others read five.
				if (RadioModel == Model.Icom735)
				{
					for (int i = 8; i >= 5; i--) freq += data[i].ToString("X2");
				}
				else
				{
					for (int i = 9; i >= 5; i--) freq += data[i].ToString("X2");
				}
				freq = freq.TrimStart('0');

				//only accept numeric frequencies that pass the safety check
				if (Numeric.IsNumeric(freq) && IsSafeFrequency(freq)) // only save if the conversion was fine
				{
					Console.Write(freq + "\n");
					return true;
				}
			}
			catch (Exception)
			{
				// Any thrown error, such as a frame shorter than the bytes read, gives "0" with
				// false, so callers discard it.
				freq = "0"; return false;
			}

			// A value that is not numeric or fails IsSafeFrequency returns false, and callers then
			// ignore whatever text freq holds.
			return false;
		}

		/// <summary>
		/// Reports "1" or "0" for transmitting. When a control pin drives PTT, that pin's current
		/// state is reported and the frame is ignored, with DTR checked before RTS. Otherwise byte
		/// 6 is returned as decimal text, so 0x01 gives "1".
		/// </summary>
		private bool ParseButnTx(byte[] data, out string tx)
		{
			// return 1 if the data says we're transmitting

			if (DTRPinUsePTT)
			{
				//test DataTerminalReady (DTR) state instead of the radio's reply
				if (com.DtrEnable)
					tx = "1";
				else
					tx = "0";

				return true;
			}
			else if (RTSPinUsePTT)
			{
				//test RequestToSend (RTS) state instead of the radio's reply
				if (com.RtsEnable)
					tx = "1";
				else
					tx = "0";

				return true;
			}

			else
			{
				// return 1 if the data says we're transmitting
				try { tx = data[6].ToString(); return true; }
				catch { tx = "0"; return false; }
			}
		}

		/// <summary>
		/// Produces "label,raw,255". Bytes 6 and 7 are each printed as two hex digits and joined
		/// into a four-digit reading, and the integer form of that reading becomes the raw field.
		/// </summary>
		private bool ParseMeterS(byte[] data, out string smeter)
		{
			// takes the four digit split response and returns a coordinated number

			try
			{
				smeter = data[6].ToString("X2");
				smeter = smeter + data[7].ToString("X2");
				string raw = Numeric.ToInt(smeter).ToString();

				double value = Numeric.ToDouble(smeter);

				// Below 128 the value is scaled to S-units. Example: 120 / 2.25 / 6 ≈ 8.89 rounds
				// to 9, giving "S9,…". This Math.Round uses default banker's rounding at exact
				// halves.
				if (value < 128)
				{
					value = Math.Round(((value / 2.25) / 6));
                    smeter = @"S" + value.ToString() + "," + raw + ",255";
				}
				else
				{
					// From 128 up, the excess over 128 is shown as a plus figure. Example: 180 −
					// 128 = 52, and 52 / 1.95 ≈ 26.7 rounds to 27, giving "S9 + 27". Halves round
					// away from zero here.
					value = (value - 128);
					value = Math.Round((value / 1.95), MidpointRounding.AwayFromZero);
					smeter = @"S9 + " + value.ToString() + "," + raw + ",255";
				}

                Console.Write(smeter + "\n");
			}
			catch { smeter = "ERR" + ",0,255"; ; }

			// Always returns true. A read failure yields "ERR,0,255", which the caller still
			// stores as smeter.
			return true;
		}

		private bool ParseAlcMmeter(byte[] data, out string AlcMeter)
		{
			// takes the four digit split response and returns a coordinated number
			// 0000-0135
			try
			{
				AlcMeter = data[6].ToString("X2");
				AlcMeter = AlcMeter + data[7].ToString("X2");
				// Leading zeros are stripped, so the raw field holds the trimmed digits rather
				// than all four.
				AlcMeter = AlcMeter.TrimStart('0');
				int value = Numeric.ToInt(AlcMeter);

				double value_converted = System.Convert.ToDouble(value);

				// Readings below 135 become a percentage of 135. Example: 67 / 135 × 100 ≈ 49.6
				// rounds to "ALC 50%". A reading of 135 or more shows "ALC HIGH".
				if (value < 135)
				{
					AlcMeter = "ALC " + Math.Round(((value_converted / 135) * 100)).ToString() + "%," + AlcMeter + ",255";
				}
				else
				{
					AlcMeter = "ALC HIGH" + "," + AlcMeter + ",255";
				}
			}
			catch { AlcMeter = "ALC" + ",0,255"; }

			// Always returns true; a read failure gives "ALC,0,255", which is still displayed.
			return true;
		}

		private bool ParseMode(byte[] data, out string mode)
		{
			try
			{
				// The mode byte is at index 5. An unlisted byte returns "LSB" with false, so the
				// caller keeps the current mode.
				switch (data[5])
				{
					case 0x00: mode = "LSB"; break;
					case 0x01: mode = "USB"; break;
					case 0x02: mode = "AM"; break;
					case 0x03: mode = "CW"; break;
					case 0x04: mode = "RTTY"; break;
					case 0x05: mode = "FM"; break;
					case 0x06: mode = "WFM"; break;
					case 0x07: mode = "CW-R"; break;
					case 0x08: mode = "RTTY-R"; break;
					case 0x17: mode = "DV"; break;
					default: mode = "LSB"; return false;
				}
				return true;
			}
			catch (Exception)
			{
				mode = "LSB"; return false;
			}
		}

		private bool ParseFilter(byte[] data, out string filter)
		{
			// now work out the filter
			try
			{
				// The listed models report three filter widths. All others report two, where 0x02
				// means "Narrow" rather than "Medium".
				switch (RadioModel)
				{
					case Model.Icom756Pro:
					case Model.Icom756ProII:
					case Model.Icom746Pro:
					case Model.Icom7800:
					case Model.Icom756ProIII:
					case Model.Icom7000:
					case Model.Icom7700:
					case Model.Icom7200:
					case Model.Icom7600:
					case Model.Icom9100:
					case Model.Icom7410:
					case Model.Icom7100:
					case Model.Icom7850:
					case Model.Icom7300:
					case Model.Icom7610:
					case Model.Icom9700:
						switch (data[6])
						{
							case 0x01: filter = "Wide"; break;
							case 0x02: filter = "Medium"; break;
							case 0x03: filter = "Narrow"; break;
							default: filter = "Wide"; return false;
						}
						return true;
					default:
						switch (data[6])
						{
							case 0x01: filter = "Wide"; break;
							case 0x02: filter = "Narrow"; break;
							default: filter = "Wide"; return false;
						}
						return true;
				}
			}
			catch (Exception)
			{
				filter = "Wide"; return false;
			}
		}

		private bool ParseAGC(byte[] data, out string agc)
		{
			try
			{
				// Byte 6 maps to different AGC names per model group; for example, 0x01 is "Fast"
				// in most groups but "S-Fast" in the IcomR75 group. Unlisted bytes return a
				// default name with false.
				switch (RadioModel)
				{
					case Model.Icom746:
					case Model.Icom706MkIIG:
					case Model.Icom703:
					case Model.Icom7200:
						// now work out the agc
						switch (data[6])
						{
							case 0x01: agc = "Fast"; break;
							case 0x02: agc = "Slow"; break;
							default: agc = "Slow"; return false;
						} break;

					case Model.Icom910:
						switch (data[6])
						{
							case 0x00: agc = "Slow"; break;
							case 0x01: agc = "Fast"; break;
							default: agc = "Slow"; return false;
						}
						break;

					case Model.IcomR75:
						switch (data[6])
						{
							case 0x00: agc = "Off"; break;
							case 0x01: agc = "S-Fast"; break;
							case 0x02: agc = "Fast"; break;
							case 0x03: agc = "Slow"; break;
							default: agc = "Slow"; return false;
						}
						break;

					default:
						switch (data[6])
						{
							case 0x01: agc = "Fast"; break;
							case 0x02: agc = "Mid"; break;
							case 0x03: agc = "Slow"; break;
							default: agc = "Mid"; return false;
						}
						break;
				}
				return true;
			}
			catch
			{
				agc = "Slow";
				return false;
			}
		}

		private bool ParseAttenuator(byte[] data, out string attn)
		{
			// now work out the attenuator
			try
			{
				// Each listed byte reads in hex as its dB figure, so 0x12 gives "12 dB".
				switch (data[5])
				{
					case 0x00: attn = "Off"; break;
					case 0x03: attn = "3 dB"; break;
					case 0x06: attn = "6 dB"; break;
					case 0x09: attn = "9 dB"; break;
					case 0x10: attn = "10 dB"; break;
					case 0x12: attn = "12 dB"; break;
					case 0x15: attn = "15 dB"; break;
					case 0x18: attn = "18 dB"; break;
					case 0x20: attn = "20 dB"; break;
					case 0x21: attn = "21 dB"; break;
					case 0x24: attn = "24 dB"; break;
					case 0x27: attn = "27 dB"; break;
					case 0x30: attn = "30 dB"; break;
					case 0x33: attn = "33 dB"; break;
					case 0x36: attn = "36 dB"; break;
					case 0x39: attn = "39 dB"; break;
					case 0x42: attn = "42 dB"; break;
					case 0x45: attn = "45 dB"; break;
					// An unlisted byte still returns true as "Off", so the caller overwrites the
					// ATT dropdown with "Off".
					default: attn = "Off"; break;
				}
				return true;
			}
			catch
			{
				attn = "Off";
				return false;
			}
		}

		private bool ParseDropDownAPF(byte[] data, out string apf)
		{
			try
			{
				switch (data[6])
				{
					case 0x00: apf = "Off"; break;
					case 0x01: apf = "Wide"; break;
					case 0x02: apf = "Med"; break;
					case 0x03: apf = "Nar"; break;
					// An unlisted byte returns "Off" with true, so the APF dropdown is reset.
					default: apf = "Off"; break;
				}
				return true;
			}
			catch
			{
				// The failure value is lowercase "off", but false keeps the caller from storing
				// it.
				apf = "off";
				return false;
			}
		}

		private bool ParsePreAmp(byte[] data, out string preamp)
		{
			// now work out the preamp
			try
			{
				// The listed models report a single preamp as "On". The others distinguish "#1"
				// and "#2". Each inner case returns directly.
				switch (RadioModel)
				{
					case Model.Icom706MkIIG:
					case Model.Icom718:
					case Model.Icom78:
					case Model.Icom703:
					case Model.Icom7000:
					case Model.Icom7200:
					case Model.Icom9700:
						switch (data[6])
						{
							case 0x00: preamp = "Off"; return true;
							case 0x01: preamp = "On"; return true; 
							default: preamp = "Off"; return false;
						}

					default:
						switch (data[6])
						{
							case 0x00: preamp = "Off"; return true;
							case 0x01: preamp = "#1"; return true;
							case 0x02: preamp = "#2"; return true;
							default: preamp = "Off"; return false;
						}
				}
			}
			catch
			{
				preamp = "Off";
				return false;
			}
		}

		private bool ParseAntenna(byte[] data, out string antenna)
		{
			// work out the antenna
			try
			{
				switch (RadioModel)
				{
					//radios with several antennas and a separate RX antenna input
					case Model.Icom756Pro:
					case Model.Icom756ProII:
					case Model.Icom7800:
					case Model.Icom756ProIII:
					case Model.Icom7700:
					case Model.Icom7600:
					case Model.Icom7850:
					case Model.Icom7610:
						// Byte 5 selects the antenna, and a byte 6 of 0x01 adds the separate RX
						// input; for example, 01 01 gives "Two/RX". Unmatched pairs fall back to
						// "One" and still return true.
						if (data[5] == 0x00 && data[6] == 0x00) antenna = "One";
						else if (data[5] == 0x00 && data[6] == 0x01) antenna = "One/RX";
						else if (data[5] == 0x01 && data[6] == 0x00) antenna = "Two";
						else if (data[5] == 0x01 && data[6] == 0x01) antenna = "Two/RX";
						else if (data[5] == 0x02 && data[6] == 0x00) antenna = "Three";
						else if (data[5] == 0x02 && data[6] == 0x01) antenna = "Three/RX";
						else if (data[5] == 0x03 && data[6] == 0x00) antenna = "Four";
						else if (data[5] == 0x03 && data[6] == 0x01) antenna = "Four/RX";
						else antenna = "One";
						return true;

					// the rest are single inputs.
					default:
						// Other models look only at byte 5, and only 0x00 and 0x01 are accepted.
						switch (data[5])
						{
							case 0x00: antenna = "One"; break;
							case 0x01: antenna = "Two"; break;
							default: antenna = "One"; return false;
						}
						break;
				}
				return true;
			}
			catch
			{
				antenna = "One";
				return false;
			}
		}

		private bool ParseTxWidth(byte[] data, out string width)
		{
			try
			{
				// Byte 6 maps to the TX bandwidth name. An unlisted byte returns "Wide" with
				// false, so the Tx BW dropdown is kept.
				switch (data[6])
				{
					case 0x00: width = "Wide"; break;
					case 0x01: width = "Mid"; break;
					case 0x02: width = "Nar"; break;
					default: width = "Wide"; return false;
				}
				return true;
			}
			catch
			{
				width = "Wide"; return false;
			}
		}

		private bool ParseDataMode(byte[] data, out string answer)
		{
			try
			{
				// Gives the button-style "0"/"1" text stored under the Data button.
				switch (data[6])
				{
					case 0x00: answer = "0"; break;
					case 0x01: answer = "1"; break; // USB Data
					default: answer = "0"; return false;
				}
				return true;
			}
			catch
			{
				answer = "0";
				return false;
			}
		}

		private bool ParseRoofFltr(byte[] data, out string width)
		{
			try
			{
				switch (RadioModel)
				{
					// This model lists roof filters from widest to narrowest, while the default
					// lists them from narrowest up. The same byte therefore means different widths
					// depending on RadioModel.
					case Model.Icom7850:
						// work out the roof filter settings
						switch (data[6])
						{
							case 0x00: width = "15 kHz"; break;
							case 0x01: width = "6 kHz"; break;
							case 0x02: width = "3 kHz"; break;
							case 0x03: width = "1.2 kHz"; break;
							default: width = "15 kHz"; return false;
						}
						return true;

					default:
						// work out the roof filter settings
						switch (data[6])
						{
							case 0x00: width = "3 kHz"; break;
							case 0x01: width = "6 kHz"; break;
							case 0x02: width = "15 kHz"; break;
							default: width = "15 kHz"; return false;
						}
						return true;

				}
			}
			catch { }
			// Reached only after an exception, returning "15 kHz" with false.
			width = "15 kHz";
			return false;
		}

		private bool ParseCTCSSTone(byte[] data, out string tone)
		{
			try
			{
				// Bytes 7 and 8 form four digits, and a decimal point goes before the last digit.
				// Example: 08 85 → "0885" → "088.5" → "88.5 Hz".
				string csq = data[7].ToString("X2");
				csq += data[8].ToString("X2");

				csq = csq.Insert(3, ".");
				csq = csq.TrimStart('0');
				// now tack the Hertz at the end
				csq += " Hz";
				tone = csq;
				return true;
			}
			catch
			{
				// On failure the default "100 Hz" comes with false, so the CTCSS dropdown is
				// unchanged.
				tone = "100 Hz";
				return false;
			}
		}

		private bool ParseHex16Button(byte[] data, out string answer)
		{
			try
			{
				// The decimal text of byte 6, so 0x01 gives "1", matching the "1"/"0" button
				// values used elsewhere.
				answer = data[6].ToString();
				return true;
			}
			catch
			{
				answer = "0";
				return false;
			}
		}

		private bool ParseDpdwQSK(byte[] data, out string answer)
		{
			try
			{
				switch (data[6])
				{
					case 0x00: answer = "Off"; break;
					case 0x01: answer = "Semi"; break;
					case 0x02: answer = "QSK"; break;
					// An unlisted byte returns "Off" with true. The failure path gives "0" with
					// false, so the caller ignores it.
					default: answer = "Off"; break;
				}
				return true;
			}
			catch
			{
				answer = "0";
				return false;
			}
		}

		private bool ParseTune(byte[] data, out string answer)
		{
			// Tune is only reported below 60 MHz
			try
			{
				// At 60000000 Hz or above, byte 6 is ignored and tuning is reported as finished,
				// with _isTuning cleared.
				if (GetCurrentFrequency() < 60000000)
				{
					int val = data[6];
					// Only a value of 2 means busy. Any other value, including 1, reports "0".
					if (val == 2) { val = 1; _isTuning = true; } // if it says 2, tune is busy
					else { val = 0; _isTuning = false; } // all others mean it's finished

					answer = val.ToString();
					return true;
				}
				else
				{
					answer = "0"; _isTuning = false; return true;
				}
			}
			catch
			{
				answer = "0"; return false;
			}
		}
	}
}
