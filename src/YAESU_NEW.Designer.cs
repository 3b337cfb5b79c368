using System;
using System.Collections.Generic;

namespace IXVALIN
{
    public partial class YAESU_NEW
    {
        #region VCD
        private void InitDriver()
        {
            RadioState.FlagInfo(String.Format("Initializing Yaesu {0} Driver. Written by ELMERIX", RadioModel));
            RadioState.id = "Yaesu";
            RadioState.version = "2.11";
            RadioState.context = "1";

            string ListButtonsOfMain = "TX,ATU,Tune,VFO A,VFO B,A><B,DNR,NB,ANF,MNF,Lck,Test,BK-IN,Stop,Spot,M-Tune,Txw";
            string ListButtonsOfSubReceiver = ",DNRs,NBs,ANFs,MNFs";

            string ListModesOfMain;
            string ListModesOfSubReceiver;
            string ListSlidersOfMain;
            string ListSlidersOfSubReceiver;

            // Create member buttons
            switch (RadioModel)
            {
                case "FT10":
                    RadioState.buttons = "TX,TXd,ATU,Tune,VFO A,VFO B,A>B,B>A,V/M,Tx-m,Tx-s,Scan,Cntr,DNR,ANF,MNF,Lck,Test,BK-IN,Stop,Spot,M-Tune,NB,PWR,APF";
                    break;
                case "FT101":
                    RadioState.buttons = "TX,TXd,ATU,Tune,VFO A,VFO B,A><B,A>B,B>A,V/M,Tx-m,Tx-s,Scan,Cntr,Cntr(s),DNR,DNRs,ANF,ANFs,MNF,MNFs,Lck,Lck(s),Test,BK-IN,Stop,Spot,M-Tune,NB,PWR,APF,APF(s),VCT";
                    break;
                case "FT450":
                    RadioState.buttons = ListButtonsOfMain + ",A>B,PWR,Split";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                case "FT710":
                    RadioState.buttons = "TX,TXd,ATU,Tune,VFO A,VFO B,A>B,B>A,V/M,Tx-m,Tx-s,Scan,Cntr,DNR,ANF,MNF,Lck,Test,BK-IN,Stop,Spot,M-Tune,NB,PWR,APF";
                    break;
                case "FT950":
                    RadioState.buttons = ListButtonsOfMain + ",A>B,Tx-m,Tx-s,PWR,Cntr";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                case "FT991":
                    RadioState.buttons = "TX,TXd,ATU,Tune,A><B,A>B,B>A,DNR,NB,ANF,MNF,Lck,Test,BK-IN,Stop,Spot,M-Tune,Txw,V/M,Scan,Tx-m,Tx-s,PWR,Cntr,APF";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                case "FT891":
                    RadioState.buttons = "TX,TXd,ATU,Tune,A><B,A>B,Split,DNR,NB,ANF,MNF,Lck,Test,BK-IN,Stop,Spot,M-Tune,Txw,V/M,Scan,PWR,Cntr,APF";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                case "FT1200":
                    RadioState.buttons = ListButtonsOfMain + ",TXd,A>B,B>A,NBw,Tx-m,Tx-s,PWR,Cntr,Lck(s),APF";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                case "FT2000":
                case "FT2000D":
                    RadioState.buttons = ListButtonsOfMain + ",A>B,B>A,NBw,NBs,NBsw,Tx-m,Tx-s,DNRs,PWR,Cntr,APF";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                case "FT3000":
                    RadioState.buttons = ListButtonsOfMain + ",TXd,A>B,B>A,NBw,Tx-m,Tx-s,Lck(s),PWR,Cntr,APF";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                case "FT9000":
                    RadioState.buttons = ListButtonsOfMain + ListButtonsOfSubReceiver +
                        ",A>B,B>A,NBw,NBsw,Tx-m,Tx-s,Cntr,Cntr(s),PWR,RxAnt,RxAnt(s)";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
                default:
                    RadioState.buttons = ListButtonsOfMain + ListButtonsOfSubReceiver +
                        ",A>B,B>A,NBw,NBsw,Tx-m,Tx-s,Lck(s),PWR,Cntr,Cntr(s),APF,APF(s),RxAnt,RxAnt(s)";
                    AddItemsToList(RadioState.buttons, RadioState.button);
                    break;
            }

            for (int i = 0; i < RadioState.GetListCount(RadioState.buttons); i++)
            {
                string key = RadioState.GetButtonByKey(i);
                RadioState.button[key] = "0";
            }

            if (RadioState.button.ContainsKey("PWR")) 
                RadioState.button["PWR"] = "1";

            // Create member dropdowns
            var ListModesOfRestBoth = "LSB,USB,CW,FM,AM,FSK,CW-R,PKT-L,FSK-R,PKT-FM,FM-N,PKT-U";

            switch (RadioModel)
            {
                case "FT10":
                    RadioState.dropdowns = "Mode,AGC,60 Mtr";
                    AddItemsToList(RadioState.dropdowns, RadioState.list);
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                    RadioState.list["Mode"] = "LSB,USB,CW-U,FM,AM,RTTY-L,CW-L,DATA-L,RTTY-U,DATA-FM,FM-N,DATA-U,AM-N,PKT,DATA-FM-N";
                    RadioState.dropdown["Mode"] = "LSB";

                    RadioState.list["AGC"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC"] = "Auto";

                    RadioState.list["60 Mtr"] = "Off,CH1 SSB,CH2 SSB,CH3 SSB,CH4 SSB,CH5 SSB,CH1 CW,CH2 CW,CH3 CW,CH4 CW,CH5 CW";
                    RadioState.dropdown["60 Mtr"] = "Off";
                    break;
                case "FT101":
                    RadioState.dropdowns = "Mode,Mode(s),AGC,AGC(s),60 Mtr";
                    AddItemsToList(RadioState.dropdowns, RadioState.list);
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                    RadioState.list["Mode"] = "LSB,USB,CW-U,FM,AM,RTTY-L,CW-L,DATA-L,RTTY-U,DATA-FM,FM-N,DATA-U,AM-N,PKT,DATA-FM-N";
                    RadioState.dropdown["Mode"] = "LSB";

                    RadioState.list["Mode(s)"] = "LSB,USB,CW-U,FM,AM,RTTY-L,CW-L,DATA-L,RTTY-U,DATA-FM,FM-N,DATA-U,AM-N,PKT,DATA-FM-N";
                    RadioState.dropdown["Mode(s)"] = "LSB";

                    RadioState.list["AGC"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC"] = "Auto";

                    RadioState.list["AGC(s)"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC(s)"] = "Auto";

                    RadioState.list["60 Mtr"] = "Off,CH1 SSB,CH2 SSB,CH3 SSB,CH4 SSB,CH5 SSB,CH1 CW,CH2 CW,CH3 CW,CH4 CW,CH5 CW";
                    RadioState.dropdown["60 Mtr"] = "Off";
                    break;
                case "FT710":
                    RadioState.dropdowns = "Mode,AGC,60 Mtr";
                    AddItemsToList(RadioState.dropdowns, RadioState.list);
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                    RadioState.list["Mode"] = "LSB,USB,CW-U,FM,AM,RTTY-L,CW-L,DATA-L,RTTY-U,DATA-FM,FM-N,DATA-U,AM-N,PKT,DATA-FM-N";
                    RadioState.dropdown["Mode"] = "LSB";

                    RadioState.list["AGC"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC"] = "Auto";

                    RadioState.list["60 Mtr"] = "Off,CH1 SSB,CH2 SSB,CH3 SSB,CH4 SSB,CH5 SSB,CH1 CW,CH2 CW,CH3 CW,CH4 CW,CH5 CW";
                    RadioState.dropdown["60 Mtr"] = "Off";
                    break;
                case "FT1200":
                    RadioState.dropdowns = "Mode,Mode(s),AGC";
                    AddItemsToList(RadioState.dropdowns, RadioState.list);
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                    RadioState.list["Mode"] = ListModesOfRestBoth;
                    RadioState.dropdown["Mode"] = "LSB";

                    RadioState.list["Mode(s)"] = ListModesOfRestBoth;
                    RadioState.dropdown["Mode(s)"] = "LSB";

                    RadioState.list["AGC"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC"] = "Auto";
                    break;
                case "FT2000":
                case "FT2000D":
                case "FT5000":
                case "FT9000":
                    ListModesOfMain      = ListModesOfRestBoth;
                    ListModesOfSubReceiver = ListModesOfRestBoth;

                    RadioState.dropdowns = "Mode,Mode(s),AGC,AGC(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.list);
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                    RadioState.list["Mode"] = ListModesOfMain;
                    RadioState.dropdown["Mode"] = "LSB";
                    
                    RadioState.list["Mode(s)"] = ListModesOfSubReceiver;
                    RadioState.dropdown["Mode(s)"] = "LSB";
                    
                    RadioState.list["AGC"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC"] = "Auto";

                    RadioState.list["AGC(s)"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC(s)"] = "Auto";
                    break;
                default:
                    RadioState.dropdowns = "Mode,AGC";
                    AddItemsToList(RadioState.dropdowns, RadioState.list);
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                    if (RadioModel == "FT991") RadioState.list["Mode"] = ListModesOfRestBoth + ",C4FM";
                        else RadioState.list["Mode"] = ListModesOfRestBoth;
                    RadioState.dropdown["Mode"] = "LSB";

                    if (RadioModel == "FT450") RadioState.list["AGC"] = "Off,Fast,Slow,Auto";
                        else RadioState.list["AGC"] = "Off,Fast,Mid,Slow,Auto";
                    RadioState.dropdown["AGC"] = "Auto";
                    break;
            }

            switch (RadioModel)
            {
                case "FT710":
                    RadioState.dropdowns += ",PreAmp";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO On,PreAmp 1,PreAmp 2";
                    RadioState.dropdown["PreAmp"] = "IPO On";
                    break;
                case "FT1200":
                case "FT2000":
                case "FT2000D":
                case "FT3000":
                case "FT950":
                case "FT991":
                    RadioState.dropdowns += ",PreAmp";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO On,PreAmp 1,PreAmp 2";
                    RadioState.dropdown["PreAmp"] = "IPO On";
                    break;
                case "FT450":
                    RadioState.dropdowns += ",PreAmp";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO On,IPO Off";
                    RadioState.dropdown["PreAmp"] = "IPO On";
                    break;
                case "FT5000":
                    RadioState.dropdowns += ",PreAmp,PreAmp(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO On,PreAmp 1,PreAmp 2,IPO 2";
                    RadioState.list["PreAmp(s)"] = "IPO On,PreAmp 1,PreAmp 2";
                    RadioState.dropdown["PreAmp"] = "IPO On";
                    RadioState.dropdown["PreAmp(s)"] = "IPO On";
                    break;
                case "FT9000":
                    RadioState.dropdowns += ",PreAmp,PreAmp(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO On,IPO Off";
                    RadioState.list["PreAmp(s)"] = "IPO On,IPO Off";
                    RadioState.dropdown["PreAmp"] = "IPO On";
                    RadioState.dropdown["PreAmp(s)"] = "IPO On";
                    break;
                case "FT101":
                    RadioState.dropdowns += ",PreAmp,PreAmp(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO On,PreAmp 1,PreAmp 2";
                    RadioState.list["PreAmp(s)"] = "IPO On,PreAmp 1,PreAmp 2";
                    RadioState.dropdown["PreAmp"] = "IPO On";
                    RadioState.dropdown["PreAmp(s)"] = "IPO On";
                    break;
                case "FT891":
                    RadioState.dropdowns += ",PreAmp";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO,AMP";
                    RadioState.dropdown["PreAmp"] = "IPO";
                    break;
                case "FT10":
                    RadioState.dropdowns += ",PreAmp";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["PreAmp"] = "IPO On,PreAmp 1,PreAmp 2";
                    RadioState.dropdown["PreAmp"] = "IPO On";
                    break;
            }
            switch (RadioModel)
            {
                case "FT10":
                case "FT710":
                    RadioState.dropdowns += ",Attn";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Attn"] = "Off,6 dB,12 dB,18 dB";
                    RadioState.dropdown["Attn"] = "Off";
                    break;
                case "FT101":
                    RadioState.dropdowns += ",Attn,Attn(s),Rx Status";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Rx Status"] = "A On/B On,A On/B Off,A Off/B On";
                    RadioState.dropdown["Rx Status"] = "A On/B On";
                    RadioState.list["Attn"] = "Off,6 dB,12 dB,18 dB";
                    RadioState.dropdown["Attn"] = "Off";
                    RadioState.list["Attn(s)"] = "Off,6 dB,12 dB,18 dB";
                    RadioState.dropdown["Attn(s)"] = "Off";
                    break;
                case "FT950":
                case "FT1200":
                case "FT3000":
                    RadioState.dropdowns += ",Attn,Rx Status";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Rx Status"] = "A Rx/B Off,A Mute/B Off,A Off/B Rx,A Off/B Mute";
                    RadioState.dropdown["Rx Status"] = "A Rx/B Off";
                    RadioState.list["Attn"] = "Off,6 dB,12 dB,18 dB";
                    RadioState.dropdown["Attn"] = "Off";
                    break;
                case "FT450":
                case "FT991":
                case "FT891":
                    RadioState.dropdowns += ",Attn";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    if (RadioModel == "FT450") RadioState.list["Attn"] = "Off,20 dB";
                        else RadioState.list["Attn"] = "Off,12 dB";
                    RadioState.dropdown["Attn"] = "Off";
                    break;
                case "FT2000":
                case "FT2000D":
                    RadioState.dropdowns += ",Attn,Rx Status";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Rx Status"] = "A On/B Off,A Mute/B Off,A On/B On,A Mute/B Mute";
                    RadioState.dropdown["Rx Status"] = "A On/B Off";
                    RadioState.list["Attn"] = "Off,6 dB,12 dB,18 dB";
                    RadioState.dropdown["Attn"] = "Off";
                    break;
                case "FT5000":
                case "FT9000":
                    RadioState.dropdowns += ",Attn,Attn(s),Rx Status";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Attn"] = "Off,6 dB,12 dB,18 dB";
                    RadioState.dropdown["Attn"] = "Off";
                    RadioState.list["Attn(s)"] = "Off,6 dB,12 dB,18 dB";
                    RadioState.dropdown["Attn(s)"] = "Off";
                    RadioState.list["Rx Status"] = "A On/B Off,A Mute/B Off,A On/B On,A Mute/B Mute";
                    RadioState.dropdown["Rx Status"] = "A On/B Off";
                    break;
            }
            switch (RadioModel)
            {
                case "FT2000":
                case "FT2000D":
                case "FT101":
                case "FT5000":
                case "FT9000":
                    RadioState.dropdowns += ",Filter,Filter(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Filter"] = "Narrow,Wide";
                    RadioState.dropdown["Filter"] = "Wide";
                    RadioState.list["Filter(s)"] = "Narrow,Wide";
                    RadioState.dropdown["Filter(s)"] = "Wide";
                    break;
                case "FT10":
                case "FT450":
                case "FT710":
                case "FT950":
                case "FT891":
                case "FT991":
                case "FT1200":
                case "FT3000":
                    RadioState.dropdowns += ",Filter";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Filter"] = "Narrow,Wide";
                    RadioState.dropdown["Filter"] = "Wide";
                    break;
            }
            switch (RadioModel)
            {
                case "FT950":
                case "FT1200":
                case "FT2000":
                case "FT2000D":
                    RadioState.dropdowns += ",Ant";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Ant"] = "One,Two";
                    RadioState.dropdown["Ant"] = "One";
                    break;
                case "FT101":
                case "FT3000":
                    RadioState.dropdowns += ",Ant,Ant(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Ant"] = "One,Two,Three";
                    RadioState.dropdown["Ant"] = "One";
                    RadioState.list["Ant(s)"] = "One,Two,Three";
                    RadioState.dropdown["Ant(s)"] = "One";
                    break;
                case "FT5000":
                    RadioState.dropdowns += ",Ant,Ant(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Ant"] = "One,Two,Three,Four";
                    RadioState.dropdown["Ant"] = "One";
                    RadioState.list["Ant(s)"] = "One,Two,Three,Four";
                    RadioState.dropdown["Ant(s)"] = "One";
                    break;
                case "FT9000":
                    RadioState.dropdowns += ",Ant,Ant(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Ant"] = "One,Two,Three,Four";
                    RadioState.dropdown["Ant"] = "One";
                    RadioState.list["Ant(s)"] = "One,Two,Three,Four";
                    RadioState.dropdown["Ant(s)"] = "One";
                    break;
            }
            switch (RadioModel)
            {
                case "FT101":
                    RadioState.dropdowns += ",Roof Fltr,Roof Fltr(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Roof Fltr"] = "12 kHz,3 kHz,1.2 kHz,600 Hz,300 Hz";
                    RadioState.list["Roof Fltr(s)"] = "12 kHz,3 kHz,1.2 kHz,600 Hz,300 Hz";
                    RadioState.dropdown["Roof Fltr"] = "12 kHz";
                    RadioState.dropdown["Roof Fltr(s)"] = "12 kHz"; 
                    break;
                case "FT10":
                    RadioState.dropdowns += ",Roof Fltr";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Roof Fltr"] = "12 kHz,3 kHz,500 Hz,300 Hz";
                    RadioState.dropdown["Roof Fltr"] = "3 kHz";
                    break;
                case "FT950":
                case "FT1200":
                case "FT2000":
                case "FT2000D":
                    RadioState.dropdowns += ",Roof Fltr";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Roof Fltr"] = "Auto,15 kHz,6 kHz,3 kHz,15 kHz(A),6 kHz(A),3 kHz(A)";
                    RadioState.dropdown["Roof Fltr"] = "Auto";
                    break;
                case "FT3000":
                    RadioState.dropdowns += ",Roof Fltr";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Roof Fltr"] = "Auto,15 kHz,6 kHz,3 kHz,600 Hz,300 Hz,15 kHz(A),6 kHz(A),3 kHz(A),600 Hz(A),300 Hz(A)";
                    RadioState.dropdown["Roof Fltr"] = "Auto";
                    break;
                case "FT9000":
                    RadioState.dropdowns += ",Roof Fltr,Roof Fltr(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Roof Fltr"] = "Auto,15 kHz,6 kHz,3 kHz,15 kHz(A),6 kHz(A),3 kHz(A)";
                    RadioState.dropdown["Roof Fltr"] = "Auto";
                    RadioState.list["Roof Fltr(s)"] = "Auto,15 kHz,6 kHz,3 kHz,15 kHz(A),6 kHz(A),3 kHz(A)";
                    RadioState.dropdown["Roof Fltr(s)"] = "Auto";
                    break;
                case "FT5000":
                    RadioState.dropdowns += ",Roof Fltr,Roof Fltr(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["Roof Fltr"] = "Auto,15 kHz,6 kHz,3 kHz,600 Hz,300 Hz,15 kHz(A),6 kHz(A),3 kHz(A),600 Hz(A),300 Hz(A)";
                    RadioState.dropdown["Roof Fltr"] = "Auto";
                    RadioState.list["Roof Fltr(s)"] = "Auto,15 kHz,6 kHz,3 kHz,15 kHz(A),6 kHz(A),3 kHz(A)";
                    RadioState.dropdown["Roof Fltr(s)"] = "Auto";
                    break;
            }
            switch (RadioModel)
            {
                case "FT710":
                    RadioState.dropdowns += ",CTCSS,CTCSS(s),Tone,Tone(s),Repeater Shift,Repeater Shift(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["CTCSS"] = Radio.ListCTCSS;
                    RadioState.list["CTCSS(s)"] = Radio.ListCTCSS;
                    RadioState.dropdown["CTCSS"] = "67.0 Hz";
                    RadioState.dropdown["CTCSS(s)"] = "67.0 Hz";
                    RadioState.list["Tone"] = "Off,TN,TS";
                    RadioState.dropdown["Tone"] = "Off";
                    RadioState.list["Tone(s)"] = "Off,TN,TS";
                    RadioState.dropdown["Tone(s)"] = "Off";
                    RadioState.list["Repeater Shift"] = "Simplex,Minus,Plus";
                    RadioState.dropdown["Repeater Shift"] = "Simplex";
                    RadioState.list["Repeater Shift(s)"] = "Simplex,Minus,Plus";
                    RadioState.dropdown["Repeater Shift(s)"] = "Simplex";
                    break;
                case "FT10":
                case "FT450":
                case "FT950":
                case "FT991":
                case "FT891":
                case "FT1200":
                case "FT3000":
                    RadioState.dropdowns += ",CTCSS,Tone,Repeater Shift";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["CTCSS"] = Radio.ListCTCSS;
                    RadioState.dropdown["CTCSS"] = "67.0 Hz";
                    RadioState.list["Tone"] = "Off,TN,TS";
                    RadioState.dropdown["Tone"] = "Off";
                    RadioState.list["Repeater Shift"] = "Simplex,Minus,Plus";
                    RadioState.dropdown["Repeater Shift"] = "Simplex";
                    break;
                default:
                    RadioState.dropdowns += ",CTCSS,CTCSS(s),Tone,Tone(s),Repeater Shift,Repeater Shift(s)";
                    AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                    RadioState.list["CTCSS"] = Radio.ListCTCSS;
                    RadioState.list["CTCSS(s)"] = Radio.ListCTCSS;
                    RadioState.dropdown["CTCSS"] = "67.0 Hz";
                    RadioState.dropdown["CTCSS(s)"] = "67.0 Hz";
                    RadioState.list["Tone"] = "Off,TN,TS";
                    RadioState.list["Tone(s)"] = "Off,TN,TS";
                    RadioState.dropdown["Tone"] = "Off";
                    RadioState.dropdown["Tone(s)"] = "Off";
                    RadioState.list["Repeater Shift"] = "Simplex,Minus,Plus";
                    RadioState.list["Repeater Shift(s)"] = "Simplex,Minus,Plus";
                    RadioState.dropdown["Repeater Shift"] = "Simplex";
                    RadioState.dropdown["Repeater Shift(s)"] = "Simplex";
                    break;
            }

            if (RadioModel != "FT101")            
            {
                RadioState.dropdowns += ",Tx Meter";
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                RadioState.list["Tx Meter"] = "ALC,Power,SWR,Comp";
                RadioState.dropdown["Tx Meter"] = "ALC";
            }
            else
            {
                RadioState.dropdowns += ",Tx Meter(L),Tx Meter(R)";
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                RadioState.list["Tx Meter(L)"] = "Power,Comp";
                RadioState.dropdown["Tx Meter(L)"] = "Power";
                RadioState.list["Tx Meter(R)"] = "ALC,SWR";
                RadioState.dropdown["Tx Meter(R)"] = "ALC";
            }


            com.ReadAllBytes(); //make sure buffer is empty, in case of loss of sync
            string resp = com.SendAndReadTo("PB0;", ";", 500);

            if (resp == "PB00")// models with digital voice messages
            {
                RadioState.dropdowns += ",DVS Msg";
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);
                RadioState.list["DVS Msg"] = "Msg 1,Msg 2,Msg 3,Msg 4,Msg 5";
                RadioState.dropdown["DVS Msg"] = "Msg 1";

                // Create member button
                RadioState.buttons += ",DvPly";
                AddItemsToList(RadioState.buttons, RadioState.button);
                RadioState.button["DvPly"] = "0";
                if (RadioState.tx_related_buttons == "") RadioState.tx_related_buttons = "DvPly";
                    else RadioState.tx_related_buttons += ",DvPly";
            }
            if (RadioModel == "FT10" || RadioModel == "FT101") // create member dropdowns
            {
                RadioState.dropdowns += ",SS Speed,SS Peak,SS Marker,SS Span,SS Mode,SS Hold";
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                RadioState.list["SS Speed"] = "Slow1,Slow2,Fast1,Fast2,Fast3";
                RadioState.dropdown["SS Speed"] = "Slow1";

                RadioState.list["SS Peak"] = "LVL 1,LVL 2,LVL 3,LVL 4,LVL 5";
                RadioState.dropdown["SS Peak"] = "LVL 1";

                RadioState.list["SS Marker"] = "Off,On";
                RadioState.dropdown["SS Marker"] = "Off";

                RadioState.list["SS Span"] = "1 kHz,2 kHz,5 kHz,10 kHz,20 kHz,50 kHz,100 kHz,200 kHz,500 kHz,1 MHz";
                RadioState.dropdown["SS Span"] = "1 kHz";

                RadioState.list["SS Mode"] = "3DSS Center,3DSS Cursor,3DSS Fix,W/F Center(L),W/F Center(N),W/F Center(S)," +
                    "W/F Cursor(L),W/F Cursor(N),W/F Cursor(S),W/F Fix(L),W/F Fix(N),W/F Fix(S)";
                RadioState.dropdown["SS Mode"] = "3DSS Center";

                RadioState.list["SS Hold"] = "Off,On";
                RadioState.dropdown["SS Hold"] = "Off";
            }
            if (RadioModel == "FT101")
            {
                RadioState.dropdowns += ",SS Speed(s),SS Peak(s),SS Marker(s),SS Span(s),SS Mode(s)";
                AddItemsToList(RadioState.dropdowns, RadioState.dropdown);

                RadioState.list["SS Speed(s)"] = "Slow1,Slow2,Fast1,Fast2,Fast3";
                RadioState.dropdown["SS Speed(s)"] = "Slow1";

                RadioState.list["SS Peak(s)"] = "LVL 1,LVL 2,LVL 3,LVL 4,LVL 5";
                RadioState.dropdown["SS Peak(s)"] = "LVL 1";

                RadioState.list["SS Marker(s)"] = "Off,On";
                RadioState.dropdown["SS Marker(s)"] = "Off";

                RadioState.list["SS Span(s)"] = "1 kHz,2 kHz,5 kHz,10 kHz,20 kHz,50 kHz,100 kHz,200 kHz,500 kHz,1 MHz";
                RadioState.dropdown["SS Span(s)"] = "1 kHz";

                RadioState.list["SS Mode(s)"] = "3DSS Center,3DSS Cursor,3DSS Fix,W/F Center(L),W/F Center(N),W/F Center(S)," +
                    "W/F Cursor(L),W/F Cursor(N),W/F Cursor(S),W/F Fix(L),W/F Fix(N),W/F Fix(S)";
                RadioState.dropdown["SS Mode(s)"] = "3DSS Center";
            }
            ListSlidersOfMain = "Notch,DNR Level,AF Gain,RF Gain,RF Power,BK-IN Dly,IF-Shift,Contr Lvl,Contr Freq,Mic Gain,SQL,Monitor";
            ListSlidersOfSubReceiver = "Notch,Notch(s),NB Level,NB(s) Level,DNR Level,DNR(s) Level,AF Gain,AF Gain(s),RF Gain,RF Gain(s),RF Power,BK-IN Dly,IF-Shift,IF-Shift(s),Contr Lvl,Contr Freq,Contr Freq(s),Mic Gain,SQL,SQL(s),Monitor";

            /* Create member sliders */
            switch (RadioModel)
            {
                case "FT450":
                    RadioState.sliders = ListSlidersOfMain;
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Notch"] = "1,4000,D1000 kHz";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["RF Power"] = "0,100,0 %";
                    RadioState.range["BK-IN Dly"] = "0,300,M10 ms";
                    RadioState.range["IF-Shift"] = "0,2000,S1000 Hz";
                    RadioState.range["Contr Lvl"] = "0,24,S12 dB";

                    RadioState.range["Contr Freq"] = "1,4000, Hz";
                    RadioState.range["Mic Gain"] = "0,255,0";
                    RadioState.range["SQL"] = "0,255,0";
                    RadioState.range["Monitor"] = "0,255,0";
                    break;
                case "FT101":
                    RadioState.sliders = "Notch,Notch(s),NB Level,DNR Level,DNR(s) Level,AF Gain,AF Gain(s),RF Gain,RF Gain(s)," +
                        "RF Power,BK-IN Dly,IF-Shift,IF-Shift(s),Contr Lvl,Contr Freq,Contr Freq(s),Mic Gain,SQL,SQL(s),Monitor,Fltr Width,Fltr Width(s),Proc" +
                        ",VC-Tune,SS Level,SS Level(s)";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Notch"] = "1,3200,D1000 kHz";
                    RadioState.range["Notch(s)"] = "1,3200,D1000 kHz";
                    RadioState.range["NB Level"] = "0,10,0";
                    RadioState.range["NB(s) Level"] = "0,10,0";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["DNR(s) Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["AF Gain(s)"] = "0,255,0";
                    RadioState.range["RF Gain(s)"] = "0,255,0";
                    if (!RadioState.radio.Contains("MP")) RadioState.range["RF Power"] = "0,100,0 W";
                        else RadioState.range["RF Power"] = "0,200,0 W";
                    RadioState.range["BK-IN Dly"] = "0,3000,0 ms";
                    RadioState.range["IF-Shift"] = "0,2400,S1200 Hz";
                    RadioState.range["IF-Shift(s)"] = "0,2400,S1200 Hz";
                    RadioState.range["Contr Lvl"] = "0,60,S40 dB";
                    RadioState.range["Contr Freq"] = "10,3200,0 Hz";
                    RadioState.range["Contr Freq(s)"] = "10,3200,0 Hz";
                    RadioState.range["Fltr Width"] = "50,3200, Hz";
                    RadioState.range["Fltr Width(s)"] = "50,3200, Hz";
                    RadioState.range["Mic Gain"] = "0,100,0";
                    RadioState.range["SQL"] = "0,100,0";
                    RadioState.range["SQL(s)"] = "0,100,0";
                    RadioState.range["Monitor"] = "0,100,0";
                    RadioState.range["Proc"] = "0,100,0";
                    RadioState.range["VC-Tune"] = "0,18,S9"; // -9 ~ +9 kHz
                    RadioState.range["SS Level"] = "0,60,S30 dB"; // -30 ~ +30 dB
                    RadioState.range["SS Level(s)"] = "0,60,S30 dB"; // -30 ~ +30 dB
                    break;
                case "FT710":
                    RadioState.sliders = "Notch,NB Level,DNR Level,AF Gain,RF Gain,RF Power,BK-IN Dly,IF-Shift,Contr Lvl,Contr Freq,Mic Gain,SQL,Monitor,Fltr Width,Proc";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Notch"] = "1,3200,D1000 kHz";
                    RadioState.range["NB Level"] = "0,10,0";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["RF Power"] = "0,100,0 W";
                    RadioState.range["BK-IN Dly"] = "0,3000,0 ms";
                    RadioState.range["IF-Shift"] = "0,2400,S1200 Hz";
                    RadioState.range["Contr Lvl"] = "0,60,S40 dB";

                    RadioState.range["Contr Freq"] = "10,3200,0 Hz";
                    RadioState.range["Fltr Width"] = "50,4000, Hz";
                    RadioState.range["Mic Gain"] = "0,100,0";
                    RadioState.range["SQL"] = "0,100,0";
                    RadioState.range["Monitor"] = "0,100,0";
                    RadioState.range["Proc"] = "0,100,0";
                    break;
                case "FT1200":
                case "FT3000":
                case "FT950":
                case "FT991":
                case "FT891":
                    RadioState.sliders = ListSlidersOfMain + ",NB Level,Fltr Width,Proc";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Contr Lvl"] = "0,60,S40 dB";
                    RadioState.range["Proc"] = "0,100,0";
                    RadioState.range["Mic Gain"] = "0,255,0";
                    RadioState.range["RF Power"] = "5,100,0 %";
                    RadioState.range["BK-IN Dly"] = "0,300,M10 ms";
                    RadioState.range["SQL"] = "0,255,0";
                    RadioState.range["Monitor"] = "0,100,0";
                    RadioState.range["IF-Shift"] = "0,2000,S1000 Hz";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["Fltr Width"] = "1800,4000, Hz";
                    RadioState.range["NB Level"] = "0,100,0";
                    RadioState.range["Notch"] = "1,4000,D1000 kHz";
                    RadioState.range["Contr Freq"] = "1,40,M100 Hz";

                    if (RadioModel == "FT950")
                    {
                        RadioState.range["Fltr Width"] = "1800,3000, Hz";
                        RadioState.range["NB Level"] = "0,255,0";
                        RadioState.range["Notch"] = "1,4000,D1000 kHz";
                        RadioState.range["Contr Freq"] = "1,30,M100 Hz";
                        RadioState.range["Monitor"] = "0,255,0";
                    }
                    else if (RadioModel == "FT891")
                    {
                        RadioState.range["Fltr Width"] = "1800,3100, Hz";
                        RadioState.range["NB Level"] = "0,10,0";
                        RadioState.range["Notch"] = "1,3200,D1000 kHz";
                        RadioState.range["Contr Freq"] = "10,3200, Hz";
                        RadioState.range["Mic Gain"] = "0,100,0";
                        RadioState.range["RF Gain"] = "0,30,0";
                        RadioState.range["IF-Shift"] = "0,2400,S1200 Hz";
                    }
                    else if (RadioModel == "FT991")
                    {
                        RadioState.range["Fltr Width"] = "1800,3100, Hz";
                        RadioState.range["NB Level"] = "0,10,0";
                        RadioState.range["Notch"] = "1,3200,D1000 kHz";
                        RadioState.range["Contr Freq"] = "10,3200, Hz";
                        RadioState.range["Mic Gain"] = "0,100,0";
                        RadioState.range["RF Gain"] = "0,255,0";
                        RadioState.range["IF-Shift"] = "0,2400,S1200 Hz";
                    }
                    break;
                case "FT2000":
                case "FT2000D":
                    RadioState.sliders = ListSlidersOfMain + ",NB Level,NB(s) Level,AF Gain(s),RF Gain(s),SQL(s),Fltr Width,Proc";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Notch"] = "1,4000,D1000 kHz";
                    RadioState.range["NB Level"] = "0,255,0";
                    RadioState.range["NB(s) Level"] = "0,255,0";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["AF Gain(s)"] = "0,255,0";
                    RadioState.range["RF Gain(s)"] = "0,255,0";
                    RadioState.range["RF Power"] = "0,100,0 %";
                    RadioState.range["BK-IN Dly"] = "0,500,M10 ms";
                    RadioState.range["IF-Shift"] = "0,2000,S1000 Hz";
                    RadioState.range["Contr Lvl"] = "0,60,S40 dB";
                    RadioState.range["Contr Freq"] = "1,40,M100 Hz";
                    RadioState.range["Mic Gain"] = "0,255,0";
                    RadioState.range["SQL"] = "0,255,0";
                    RadioState.range["SQL(s)"] = "0,255,0";
                    RadioState.range["Monitor"] = "0,255,0";
                    RadioState.range["Fltr Width"] = "0,31,S16 ";
                    RadioState.range["Proc"] = "0,255,0";
                    break;
                case "FT5000":
                    RadioState.sliders = ListSlidersOfSubReceiver + ",Fltr Width,Fltr Width(s),Proc";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Notch"] = "1,4000,D1000 kHz";
                    RadioState.range["Notch(s)"] = "1,4000,D1000 kHz";
                    RadioState.range["NB Level"] = "0,255,0";
                    RadioState.range["NB(s) Level"] = "0,255,0";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["DNR(s) Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["AF Gain(s)"] = "0,255,0";
                    RadioState.range["RF Gain(s)"] = "0,255,0";
                    RadioState.range["RF Power"] = "0,100,0 %";
                    RadioState.range["BK-IN Dly"] = "0,500,M10 ms";
                    RadioState.range["IF-Shift"] = "0,2000,S1000 Hz";
                    RadioState.range["IF-Shift(s)"] = "0,2000,S1000 Hz";
                    RadioState.range["Contr Lvl"] = "0,60,S40 dB";
                    RadioState.range["Contr Freq"] = "1,40,M100 Hz";
                    RadioState.range["Contr Freq(s)"] = "1,40,M100 Hz";
                    RadioState.range["Fltr Width"] = "1800,4000, Hz";
                    RadioState.range["Fltr Width(s)"] = "1800,4000, Hz";
                    RadioState.range["Mic Gain"] = "0,255,0";
                    RadioState.range["SQL"] = "0,255,0";
                    RadioState.range["SQL(s)"] = "0,255,0";
                    RadioState.range["Monitor"] = "0,255,0";
                    RadioState.range["Proc"] = "0,255,0";
                    break;
                case "FT9000":
                    RadioState.sliders = ListSlidersOfSubReceiver + ",Contr Lvl(s),Fltr Width,Fltr Width(s),Proc";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Notch"] = "1,4000,D1000 kHz";
                    RadioState.range["Notch(s)"] = "1,4000,D1000 kHz";
                    RadioState.range["NB Level"] = "0,255,0";
                    RadioState.range["NB(s) Level"] = "0,255,0";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["DNR(s) Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["AF Gain(s)"] = "0,255,0";
                    RadioState.range["RF Gain(s)"] = "0,255,0";
                    RadioState.range["RF Power"] = "0,100,0 %";
                    RadioState.range["BK-IN Dly"] = "0,500,M10 ms";
                    RadioState.range["IF-Shift"] = "0,2000,S1000 Hz";
                    RadioState.range["IF-Shift(s)"] = "0,2000,S1000 Hz";
                    RadioState.range["Contr Lvl"] = "0,60,S40 dB";
                    RadioState.range["Contr Lvl(s)"] = "0,60,S40 dB";
                    RadioState.range["Contr Freq"] = "1,40,M100 Hz";
                    RadioState.range["Contr Freq(s)"] = "1,40,M100 Hz";
                    RadioState.range["Mic Gain"] = "0,255,0";
                    RadioState.range["SQL"] = "0,255,0";
                    RadioState.range["SQL(s)"] = "0,255,0";
                    RadioState.range["Monitor"] = "0,255,0";
                    RadioState.range["Fltr Width"] = "0,31,S16 ";
                    RadioState.range["Fltr Width(s)"] = "0,31,S16 ";
                    RadioState.range["Proc"] = "0,255,0";
                    break;
                case "FT10":
                    RadioState.sliders = "Notch,NB Level,DNR Level,AF Gain,RF Gain,RF Power,BK-IN Dly,IF-Shift,Contr Lvl,Contr Freq,Mic Gain,SQL,Monitor,Fltr Width,Proc,SS Level";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);

                    RadioState.range["Notch"] = "1,3200,D1000 kHz";
                    RadioState.range["NB Level"] = "0,10,0";
                    RadioState.range["DNR Level"] = "1,15,0";
                    RadioState.range["AF Gain"] = "0,255,0";
                    RadioState.range["RF Gain"] = "0,255,0";
                    RadioState.range["RF Power"] = "0,100,0 W";
                    RadioState.range["BK-IN Dly"] = "0,3000,0 ms";
                    RadioState.range["IF-Shift"] = "0,2400,S1200 Hz";
                    RadioState.range["Contr Lvl"] = "0,60,S40 dB";

                    RadioState.range["Contr Freq"] = "10,3200,0 Hz";
                    RadioState.range["Fltr Width"] = "50,4000, Hz";
                    RadioState.range["Mic Gain"] = "0,100,0";
                    RadioState.range["SQL"] = "0,100,0";
                    RadioState.range["Monitor"] = "0,100,0";
                    RadioState.range["Proc"] = "0,100,0";
                    RadioState.range["SS Level"] = "0,60,S30 dB";
                    break;
                default:
                    break;
            }

            // Create member sliders depend upon models equipped with rotator
            if (RotatorStartPostion != "")
            {
                switch (RadioModel)
                {
                    case "FT1200":
                    case "FT2000":
                    case "FT3000":
                    case "FT5000":
                    case "FT9000":
                    case "FT950":
                    case "FT2000D":
                        RadioState.sliders += ",Rotator";
                        AddItemsToList(RadioState.sliders, RadioState.range);
                        AddItemsToList(RadioState.sliders, RadioState.slider);
                        RadioState.range["Rotator"] = "0,450,0";

                        RadioState.buttons += ",RtStp";
                        AddItemsToList(RadioState.buttons, RadioState.button);
                        RadioState.button["RtStp"] = "0";
                        RadioState.tx_related_sliders = "Rotator";
                        if (RadioState.tx_related_buttons == "") RadioState.tx_related_buttons = "RtStp";
                            else RadioState.tx_related_buttons += ",RtStp";
                        break;
                    default:
                        break;
                }
            }

            // Create member sliders equipped with APF function
            switch (RadioModel)
            {
                case "FT10":
                case "FT710":
                case "FT1200":
                case "FT2000":
                case "FT2000D":
                case "FT3000":
                case "FT991":
                case "FT891":
                    RadioState.sliders += ",APF Freq";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);
                    RadioState.range["APF Freq"] = "0,500,S250 Hz";
                    break;
                case "FT5000":
                case "FT101":
                    RadioState.sliders += ",APF Freq,APF Freq(s)";
                    AddItemsToList(RadioState.sliders, RadioState.range);
                    AddItemsToList(RadioState.sliders, RadioState.slider);
                    RadioState.range["APF Freq"] = "0,500,S250 Hz";
                    RadioState.range["APF Freq(s)"] = "0,500,S250 Hz";
                    break;
                default:
                    break;
            }

            // Using all model except FT891
            if (RadioModel != "FT891")
            {
                RadioState.statuses = "TX-MAIN,TX-SUB,High SWR";
                AddItemsToList(RadioState.statuses, RadioState.status);
                RadioState.status["TX-MAIN"] = "0";
                RadioState.status["TX-SUB"] = "0";
                RadioState.status["High SWR"] = "0";
            }

            if (RadioModel == "FT10" || RadioModel == "FT101" || RadioModel == "FT710")
            {
                RadioState.statuses += ",60 Mtr TX";
                AddItemsToList(RadioState.statuses, RadioState.status);
                RadioState.status["60 Mtr TX"] = "0";
            }

            RadioState.messages = "Fault";
            AddItemsToList(RadioState.messages, RadioState.message);
            RadioState.message["Fault"] = "";

            TimerDisplayMessage = new System.Threading.Timer(new System.Threading.TimerCallback(TimerLockCallback), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            TimerFault = new System.Threading.Timer(new System.Threading.TimerCallback(TimerFaultCallback), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            TimerExternalTune = new System.Threading.Timer(new System.Threading.TimerCallback(TimerExternalTuneCallback), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            
            SidebandFilterFreqToIndex = new SortedDictionary<string, string>();
            SidebandFilterIndexToFreq = new SortedDictionary<string, string>();
            CwFilterFreqToIndex = new SortedDictionary<string, string>();
            CwFilterIndexToFreq = new SortedDictionary<string, string>();
            if (RadioModel != "FT101" && RadioModel != "FT10" && RadioModel != "FT710")
            {
                SidebandFilterIndexToFreq.Add("01", "200"); // LSB/USB
                SidebandFilterIndexToFreq.Add("02", "400"); // LSB/USB
                SidebandFilterIndexToFreq.Add("03", "600"); // LSB/USB
                SidebandFilterIndexToFreq.Add("04", "850"); // LSB/USB
                SidebandFilterIndexToFreq.Add("05", "1100"); // LSB/USB
                SidebandFilterIndexToFreq.Add("06", "1350"); // LSB/USB
                SidebandFilterIndexToFreq.Add("07", "1500"); // LSB/USB
                SidebandFilterIndexToFreq.Add("08", "1650"); // LSB/USB
                SidebandFilterIndexToFreq.Add("09", "1800"); // LSB/USB
                SidebandFilterIndexToFreq.Add("10", "1950"); // LSB/USB
                SidebandFilterIndexToFreq.Add("11", "2100"); // LSB/USB
                SidebandFilterIndexToFreq.Add("12", "2250"); // LSB/USB
                SidebandFilterIndexToFreq.Add("13", "2400"); // LSB/USB
                SidebandFilterIndexToFreq.Add("14", "2450"); // LSB/USB
                SidebandFilterIndexToFreq.Add("15", "2500"); // LSB/USB
                SidebandFilterIndexToFreq.Add("16", "2600"); // LSB/USB
                SidebandFilterIndexToFreq.Add("17", "2700"); // LSB/USB
                SidebandFilterIndexToFreq.Add("18", "2800"); // LSB/USB
                SidebandFilterIndexToFreq.Add("19", "2900"); // LSB/USB
                SidebandFilterIndexToFreq.Add("20", "3000"); // LSB/USB
                SidebandFilterIndexToFreq.Add("21", "3200"); // LSB/USB
                SidebandFilterIndexToFreq.Add("22", "3400"); // LSB/USB
                SidebandFilterIndexToFreq.Add("23", "3600"); // LSB/USB
                SidebandFilterIndexToFreq.Add("24", "3800"); // LSB/USB
                SidebandFilterIndexToFreq.Add("25", "4000"); // LSB/USB
                SidebandFilterFreqToIndex.Add("200", "01"); // LSB/USB
                SidebandFilterFreqToIndex.Add("400", "02"); // LSB/USB
                SidebandFilterFreqToIndex.Add("600", "03"); // LSB/USB
                SidebandFilterFreqToIndex.Add("850", "04"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1100", "05"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1350", "06"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1500", "07"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1650", "08"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1800", "09"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1950", "10"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2100", "11"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2250", "12"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2400", "13"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2450", "14"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2500", "15"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2600", "16"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2700", "17"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2800", "18"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2900", "19"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3000", "20"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3200", "21"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3400", "22"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3600", "23"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3800", "24"); // LSB/USB
                SidebandFilterFreqToIndex.Add("4000", "25"); // LSB/USB

                if (RadioModel != "FT950")
                {
                    CwFilterIndexToFreq.Add("01", "50"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("02", "100"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("03", "150"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("04", "200"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("05", "250"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("06", "300"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("07", "350"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("08", "400"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("09", "450"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("10", "500"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("11", "800"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("12", "1200"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("13", "1400"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("14", "1700"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("15", "2000"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("16", "2400"); // CW/CQ-R/CWN

                    CwFilterFreqToIndex.Add("50", "01"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("100", "02"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("150", "03"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("200", "04"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("250", "05"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("300", "06"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("350", "07"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("400", "08"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("450", "09"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("500", "10"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("800", "11"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("1200", "12"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("1400", "13"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("1700", "14"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("2000", "15"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("2400", "16"); // CW/CQ-R/CWN
                }
                else
                {
                    CwFilterIndexToFreq.Add("03", "100"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("04", "200"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("05", "300"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("06", "400"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("07", "500"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("08", "800"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("09", "1200"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("10", "1400"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("11", "1700"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("12", "2000"); // CW/CQ-R/CWN
                    CwFilterIndexToFreq.Add("13", "2400"); // CW/CQ-R/CWN

                    CwFilterFreqToIndex.Add("100", "03"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("200", "04"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("300", "05"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("400", "06"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("500", "07"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("800", "08"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("1200", "09"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("1400", "10"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("1700", "11"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("2000", "12"); // CW/CQ-R/CWN
                    CwFilterFreqToIndex.Add("2400", "13"); // CW/CQ-R/CWN
                }
            }
            else
            {
                SidebandFilterIndexToFreq.Add("01", "300"); // LSB/USB
                SidebandFilterIndexToFreq.Add("02", "400"); // LSB/USB
                SidebandFilterIndexToFreq.Add("03", "600"); // LSB/USB
                SidebandFilterIndexToFreq.Add("04", "850"); // LSB/USB
                SidebandFilterIndexToFreq.Add("05", "1100"); // LSB/USB
                SidebandFilterIndexToFreq.Add("06", "1200"); // LSB/USB
                SidebandFilterIndexToFreq.Add("07", "1500"); // LSB/USB
                SidebandFilterIndexToFreq.Add("08", "1650"); // LSB/USB
                SidebandFilterIndexToFreq.Add("09", "1800"); // LSB/USB
                SidebandFilterIndexToFreq.Add("10", "1950"); // LSB/USB
                SidebandFilterIndexToFreq.Add("11", "2100"); // LSB/USB
                SidebandFilterIndexToFreq.Add("12", "2200"); // LSB/USB
                SidebandFilterIndexToFreq.Add("13", "2300"); // LSB/USB
                SidebandFilterIndexToFreq.Add("14", "2400"); // LSB/USB
                SidebandFilterIndexToFreq.Add("15", "2500"); // LSB/USB
                SidebandFilterIndexToFreq.Add("16", "2600"); // LSB/USB
                SidebandFilterIndexToFreq.Add("17", "2700"); // LSB/USB
                SidebandFilterIndexToFreq.Add("18", "2800"); // LSB/USB
                SidebandFilterIndexToFreq.Add("19", "2900"); // LSB/USB
                SidebandFilterIndexToFreq.Add("20", "3000"); // LSB/USB
                SidebandFilterIndexToFreq.Add("21", "3200"); // LSB/USB
                SidebandFilterIndexToFreq.Add("22", "3500"); // LSB/USB
                SidebandFilterIndexToFreq.Add("23", "4000"); // LSB/USB
                SidebandFilterFreqToIndex.Add("300", "01"); // LSB/USB
                SidebandFilterFreqToIndex.Add("400", "02"); // LSB/USB
                SidebandFilterFreqToIndex.Add("600", "03"); // LSB/USB
                SidebandFilterFreqToIndex.Add("850", "04"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1100", "05"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1200", "06"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1500", "07"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1650", "08"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1800", "09"); // LSB/USB
                SidebandFilterFreqToIndex.Add("1950", "10"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2100", "11"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2200", "12"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2300", "13"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2400", "14"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2500", "15"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2600", "16"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2700", "17"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2800", "18"); // LSB/USB
                SidebandFilterFreqToIndex.Add("2900", "19"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3000", "20"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3200", "21"); // LSB/USB
                SidebandFilterFreqToIndex.Add("3500", "22"); // LSB/USB
                SidebandFilterFreqToIndex.Add("4000", "23"); // LSB/USB

                CwFilterIndexToFreq.Add("01", "50"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("02", "100"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("03", "150"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("04", "200"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("05", "250"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("06", "300"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("07", "350"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("08", "400"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("09", "450"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("10", "500"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("11", "600"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("12", "800"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("13", "1200"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("14", "1400"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("15", "1700"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("16", "2000"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("17", "2400"); // CW/CQ-R/CWN
                CwFilterIndexToFreq.Add("18", "3000"); // CW/CQ-R/CWN

                CwFilterFreqToIndex.Add("50", "01"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("100", "02"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("150", "03"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("200", "04"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("250", "05"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("300", "06"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("350", "07"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("400", "08"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("450", "09"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("500", "10"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("600", "11"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("800", "12"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("1200", "13"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("1400", "14"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("1700", "15"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("2000", "16"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("2400", "17"); // CW/CQ-R/CWN
                CwFilterFreqToIndex.Add("3000", "18"); // CW/CQ-R/CWN
            }
        }
        #endregion VCD
    }
}
