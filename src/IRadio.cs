/*
 * Declares the contract for a radio: connection events, events carrying item data, and paired
 * query and update methods. Queries return strings, either whole collections through plural forms
 * such as GetButtons or one item by name through singular forms such as GetButton. The event names
 * follow the same plural and singular pattern, with separate B variants for frequency and S-meter.
 */
using System;

namespace IXVALIN {
    public interface IRadio {
        event EventHandler Connected;
        event EventHandler Disconnected;
        event ItemDataEventHandler Error;
        event ItemDataEventHandler Info;
        event ItemDataEventHandler Warning;
        event ItemDataEventHandler Buttons;
        event ItemDataEventHandler Dropdowns;
        event ItemDataEventHandler Sliders;
        event ItemDataEventHandler Messages;
        event ItemDataEventHandler Statuses;
        event ItemDataEventHandler Frequency;
        event ItemDataEventHandler FrequencyB;
        event ItemDataEventHandler Band;
        event ItemDataEventHandler Smeter;
        event ItemDataEventHandler SmeterB;
        event ItemDataEventHandler Button;
        event ItemDataEventHandler Dropdown;
        event ItemDataEventHandler Slider;
        event ItemDataEventHandler List;
        event ItemDataEventHandler Range;
        event ItemDataEventHandler Message;
        event ItemDataEventHandler Status;
        /// <summary>
        /// Exposes the radio's state as a RadioData object that callers can both read and replace.
        /// </summary>
        RadioData RadioState { get; set; }
        string GetRadio();
        string GetBand();
        string GetFrequency();
        string GetFrequencyB();
        string GetSmeter();
        string GetSmeterB();
        string GetButtons();
        string GetDropdowns();
        string GetSliders();
        string GetMessages();
        string GetStatuses();
        string GetButton(string name);
        string GetDropdown(string name);
        string GetList(string name);
        string GetSlider(string name);
        string GetRange(string name);
        string GetMessage(string name);
        string GetStatus(string name);
        /// <summary>
        /// Each setter takes its value as a string and returns a bool.
        /// </summary>
        bool SetBand(string band);
        bool SetFrequency(string freq);
        bool SetFrequencyB(string freq);
        bool SetButton(string name, string data);
        bool SetDropdown(string name, string data);
        bool SetSlider(string name, string data);
        bool SetMessage(string name, string data);
    }
}
