// Stand-in for the vendor library for the Microchip MCP2200 USB chip (class MCP2200, not on NuGet)
// and for the board behind it (a Denkovi USB 4 relay board, "4v2"). Only the members DENKOVI42
// calls are here. The "bus" holds one board: getAllMCP2200Devices lists it as a HidSharp
// HidDevice, OpenDeviceBySerialNumber opens it, usb4v2_WriteOutputs sets its output byte (each
// write is printed: "MCP2200 <serial> outputs 0101", relay 1 is the right-most bit) and
// usb4v2_ReadIO reads that byte back. The board keeps its outputs while the process runs.
using System;
using HidSharp;

public class MCP2200
{
    private static readonly StandInBoard board = new StandInBoard();
    private StandInBoard open;

    public MCP2200()
    {
    }

    public bool IsOpen
    {
        get { return open != null; }
    }

    public Array getAllMCP2200Devices()
    {
        return new HidDevice[] { board };
    }

    public bool OpenDeviceBySerialNumber(string serialNumber)
    {
        open = board.GetSerialNumber() == serialNumber ? board : null;
        return open != null;
    }

    public bool usb4v2_WriteOutputs(byte outputs)
    {
        if (open == null) return false;
        lock (open)
            open.Outputs = outputs;
        Console.WriteLine("MCP2200 " + open.GetSerialNumber() + " outputs " + Convert.ToString(outputs & 0x0F, 2).PadLeft(4, '0'));
        return true;
    }

    public int usb4v2_ReadIO()
    {
        if (open == null) return 0;
        lock (open)
            return open.Outputs;
    }

    public void Close()
    {
        open = null;
    }

    /// <summary>
    /// The board as HidSharp lists it (Microchip's vendor and product IDs for the MCP2200).
    /// </summary>
    private sealed class StandInBoard : HidDevice
    {
        public byte Outputs;

        public override string DevicePath { get { return "standin:mcp2200:0"; } }
        public override int VendorID { get { return 0x04D8; } }
        public override int ProductID { get { return 0x00DF; } }
        public override int ReleaseNumberBcd { get { return 0x0100; } }
        public override string GetFileSystemName() { return DevicePath; }
        public override string GetManufacturer(GetStringFlags flags) { return "Microchip Technology Inc."; }
        public override string GetProductName(GetStringFlags flags) { return "MCP2200 USB Serial Port Emulator"; }
        public override string GetSerialNumber(GetStringFlags flags) { return "0000001"; }
        public override int GetMaxInputReportLength() { return 16; }
        public override int GetMaxOutputReportLength() { return 16; }
        public override int GetMaxFeatureReportLength() { return 0; }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            throw new NotSupportedException("the stand-in board is reached through the MCP2200 class");
        }
    }
}
