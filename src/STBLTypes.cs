using System;

namespace StBlLib
{
    /// <summary>
    /// ACK style of the bootloader, found by STBL_INIT_BL
    /// </summary>
    internal enum ACKS
    {
        UNDEFINED,
        ST79
    }

    /// <summary>
    /// What the bootloader told about itself: version, read protection, chip ID and its commands
    /// </summary>
    internal struct TARGET_DESCRIPTOR
    {
        public byte Version;
        public byte CmdCount;
        public byte ROPE;
        public byte ROPD;
        public UInt16 PIDLen;
        public byte[] PID;

        public bool GET_CMD;
        public bool GET_VER_ROPS_CMD;
        public bool GET_ID_CMD;
        public bool SET_SPEED_CMD;
        public bool READ_CMD;
        public bool GO_CMD;
        public bool WRITE_CMD;
        public bool ERASE_CMD;
        public bool ERASE_EXT_CMD;
        public bool WRITE_PROTECT_CMD;
        public bool WRITE_TEMP_UNPROTECT_CMD;
        public bool WRITE_PERM_UNPROTECT_CMD;
        public bool READOUT_PERM_PROTECT_CMD;
        public bool READOUT_TEMP_UNPROTECT_CMD;
        public bool READOUT_PERM_UNPROTECT_CMD;
        public bool RXPASSWORD_CMD;
        public bool WRITE_FAST_CMD;
    }

    /// <summary>
    /// One bootloader transaction, filled by the STBL_* command and run by Send_RQ
    /// </summary>
    internal struct STBL_Request
    {
        public byte cmd;
        public UInt32 address;
        public UInt16 length;
        public byte nbSectors;
        public UInt32 wbSectors;
        public byte[] data;
        public TARGET_DESCRIPTOR target;
    }

    /// <summary>
    /// The commands the bootloader supports, as returned by STBL_GET
    /// </summary>
    public struct Commands
    {
        public bool GET_CMD;
        public bool GET_VER_ROPS_CMD;
        public bool GET_ID_CMD;
        public bool READ_CMD;
        public bool GO_CMD;
        public bool WRITE_CMD;
        public bool ERASE_CMD;
        public bool ERASE_EXT_CMD;
        public bool WRITE_PROTECT_CMD;
        public bool WRITE_TEMP_UNPROTECT_CMD;
        public bool WRITE_PERM_UNPROTECT_CMD;
        public bool READOUT_PROTECT_CMD;
        public bool READOUT_TEMP_UNPROTECT_CMD;
        public bool READOUT_PERM_UNPROTECT_CMD;
        public bool RXPASSWORD_CMD;
        public bool WRITE_FAST_CMD;
    }
}
