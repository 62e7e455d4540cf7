/*
 * Drives a serial bootloader link. Each public STBL_ method checks that the port is connected and,
 * for most commands, that the cached Target descriptor lists the command. It then fills an
 * STBL_Request and hands it to Send_RQ. Send_RQ sends the command byte (plus its complement in
 * ST79 mode), waits for the acknowledge byte and runs the per-command exchange of addresses,
 * counts, data and XOR checksums. Target starts with every command flag false and is updated only
 * from accepted GET, version and ID replies, so a session opens the port, runs STBL_INIT_BL, then
 * STBL_GET before any gated command is accepted. STBL_DNLOAD and STBL_UPLOAD split large buffers
 * into 256-byte transfers and report progress through handler.
 */
using System;

namespace StBlLib
{
    /// <summary>
    /// Each instance wraps one serial port and the state learned from the target: the acknowledge
    /// byte, the acknowledge mode and the Target descriptor that later calls consult. The public
    /// STBL_ methods return a byte code from ERR, with zero meaning success.
    /// </summary>
    public unsafe class STBL
    {

        /// <summary>
        /// Length of the PID array given to Target and to every request descriptor built here.
        /// targetCopy only copies between descriptors whose PID arrays have equal length, so these
        /// 255-byte arrays must stay the same size.
        /// </summary>
        private const UInt16 MAX_PIDLEN = 255;

        #region CMD definition
        /// <summary>
        /// UART Bootloader Commands
        /// </summary>
        private class CMD
        {
            /// <summary>
            /// Initialize connection
            /// </summary>
            public const byte INIT_CON = 0x7F;
            /// <summary>
            /// Get version and allowed commands supported by the current version of the bootloader
            /// </summary>
            public const byte GET_CMD = 0x00;

            /// <summary>
            /// Get the bootloader version and the Read Protection status of the Flash memory
            /// </summary>
            public const byte GET_VER_ROPS_CMD = 0x01;

            /// <summary>
            /// Get the chip ID
            /// </summary>
            public const byte GET_ID_CMD = 0x02;

            /// <summary>
            /// Set speed of the communication between the host and the target
            /// </summary>
            public const byte SET_SPEED_CMD = 0x03;

            /// <summary>
            /// Read up to 256 bytes of memory from a specified address
            /// </summary>
            public const byte READ_CMD = 0x11;

            /// <summary>
            /// Jump to code in RAM or in Flash
            /// </summary>
            public const byte GO_CMD = 0x21;

            /// <summary>
            /// Write up to 256 bytes to the RAM or Flash memory starting from a specified address
            /// </summary>
            public const byte WRITE_CMD = 0x31;

            /// <summary>
            /// Erase from one to all the Flash memory pages
            /// </summary>
            public const byte ERASE_CMD = 0x43;

            /// <summary>
            /// Erase from one to all the Flash memory pages using two byte addressing
            /// </summary>
            public const byte ERASE_EXT_CMD = 0x44;

            /// <summary>
            /// Enable write protection for some sectors of the flash memory
            /// </summary>
            public const byte WRITE_PROTECT_CMD = 0x63;

            /// <summary>
            /// Disable write protection for all flash memory.
            /// flash memory disable write protection command is a combination of two commands :
            /// First command is to enable writing in all flash memory
            /// Second command is to enable reading in all flash memory.
            /// </summary>
            public const byte WRITE_TEMP_UNPROTECT_CMD = 0x71;

            /// <summary>
            /// Disable R/W permanent flash protect
            /// </summary>
            public const byte WRITE_PERM_UNPROTECT_CMD = 0x73;


            /// <summary>
            /// Enable read protection
            /// </summary>
            public const byte READOUT_PROTECT_CMD = 0x82;
            /// <summary>
            /// Disable read protection for all flash memory.
            /// flash memory disable read protection command is a combination of two commands :
            /// First command is to enable Reading  in all flash memory.
            /// Second command is to enable writing in all flash memory
            /// </summary>
            public const byte READOUT_TEMP_UNPROTECT_CMD = 0x91;

            /// <summary>
            /// Disable R/W permanent flash protect
            /// </summary>
            public const byte READOUT_PERM_UNPROTECT_CMD = 0x92;

            /// <summary>
            /// Sent by STBL_WRITE_FAST. Send_RQ handles it in the same branch as WRITE_CMD, with
            /// the same address, count, data and checksum framing.
            /// </summary>
            public const byte WRITE_FAST_CMD = 0x98;

            /// <summary>
            /// Sent by STBL_TXPASSWORD. A GET reply that lists this byte sets RXPASSWORD_CMD in the
            /// descriptor.
            /// </summary>
            public const byte RX_PASSWORD = 0x99;
        }
        #endregion

        #region ERR Definitions
        /// <summary>
        /// Status codes returned by the STBL_ methods, grouped by offset: 0 is success, 1 to 5 are
        /// link errors, 17 to 20 (16 + 1..4) are bootloader errors, and 33 and 34 (32 + 1..2) are
        /// argument errors.
        /// </summary>
        private class ERR
        {
            //General Error Codes Definition
            //General success code, requested by the used function execution is successfully finished
            public const byte ERROR_OFFSET = 0x00;
            public const byte SUCCESS = (ERROR_OFFSET + 0x00);

            //COM Related Error Codes
            public const byte COM_ERROR_OFFSET = (ERROR_OFFSET);
            //Trying to open a connection while the COM handle is NULL
            public const byte NO_CON_AVAILABLE = (COM_ERROR_OFFSET + 1);

            public const byte COM_ALREADY_OPENED = (COM_ERROR_OFFSET + 2);
            //Can't open COM
            public const byte CANT_OPEN_COM = (COM_ERROR_OFFSET + 3);
            //Sending failed
            public const byte SEND_FAIL = (COM_ERROR_OFFSET + 4);
            //Reading failed
            public const byte READ_FAIL = (COM_ERROR_OFFSET + 5);

            //System Related Error Codes
            public const byte SYS_MEM_ERROR_OFFSET = (ERROR_OFFSET + 16);
            //Can't initialise connection with the bootloader
            public const byte CANT_INIT_BL = (SYS_MEM_ERROR_OFFSET + 1);
            //Unrecognized device
            public const byte UNRECOGNIZED_DEVICE = (SYS_MEM_ERROR_OFFSET + 2);
            //Requested command is not allowed by the target bootloader
            public const byte CMD_NOT_ALLOWED = (SYS_MEM_ERROR_OFFSET + 3);
            //Requested command's execution failed
            public const byte CMD_FAIL = (SYS_MEM_ERROR_OFFSET + 4);

            //Program Related Error Codes
            public const byte PROGRAM_ERROR_OFFSET = (ERROR_OFFSET + 32);
            //Input parameters error
            public const byte INPUT_PARAMS_ERROR = (PROGRAM_ERROR_OFFSET + 1);

            /// <summary>
            /// Returned by the public methods when a required caller buffer is null.
            /// </summary>
            public const byte INPUT_PARAMS_MEMORY_ALLOCATION_ERROR = (PROGRAM_ERROR_OFFSET + 2);
        }
        #endregion

        #region Private members
        /// <summary>
        /// Serial wrapper built and initialised with the port name in the constructor. Every
        /// exchange goes through its sendData and receiveData, whose returned byte counts are
        /// compared against the expected count.
        /// </summary>
        private crs232.CRS232 Cur_COM;

        /// <summary>
        /// Largest payload of one READ or WRITE exchange and the block size that STBL_DNLOAD and
        /// STBL_UPLOAD split buffers into. Every request data array is allocated with this size.
        /// </summary>
        uint MAX_DATA_SIZE = 256;

        /// <summary>
        /// Every reply check in Send_RQ compares against ACK. STBL_INIT_BL sets it to 0x79 or to
        /// whatever byte the target answered.
        /// </summary>
        byte ACK = 0x79;
        byte NACK = 0x1F;
        /// <summary>
        /// Starts as ST79, so Send_RQ sends command complements and waits for acknowledges even
        /// before STBL_INIT_BL runs. An unrecognised answer switches it to UNDEFINED, which makes
        /// Send_RQ send only the command byte and skip the first acknowledge.
        /// </summary>
        private ACKS ACK_VALUE = ACKS.ST79;

        /// <summary>
        /// Cached capability and identity record. Its command flags gate the public methods, and
        /// Send_RQ writes it back only after an accepted GET, version or ID reply.
        /// </summary>
        TARGET_DESCRIPTOR Target;
        /// <summary>
        /// Running byte total for the current STBL_DNLOAD or STBL_UPLOAD; each of them resets it to
        /// 0 when it starts.
        /// </summary>
        public UInt32 Progress;
        public delegate void ReportProgress(UInt32 progress);
        /// <summary>
        /// Invoked after each block with that block's byte count, not the running total. The
        /// constructor installs a no-op so the transfer loops can call it unconditionally.
        /// </summary>
        public ReportProgress handler;
        #endregion

        #region Constructor
        /// <summary>
        /// Prepares a session whose port is opened later by STBL_COM_OPEN. Every command flag
        /// starts false, so each gated command is refused until STBL_GET records the target's
        /// command list.
        /// </summary>
        public STBL(string COMport)
        {
            Target = new TARGET_DESCRIPTOR();
            // Target.PID must be MAX_PIDLEN long, or targetCopy will refuse copies between Target
            // and the request descriptors.
            Target.PID = new byte[MAX_PIDLEN];
            handler = new ReportProgress(this.donothing);

            Cur_COM = new crs232.CRS232();
            Cur_COM.init(COMport);
            Target.Version = 0;
            Target.CmdCount = 0;
            Target.ROPE = 0;
            Target.ROPD = 0;
            Target.GET_CMD = false;
            Target.GET_VER_ROPS_CMD = false;
            Target.GET_ID_CMD = false;
            Target.SET_SPEED_CMD = false;
            Target.READ_CMD = false;
            Target.GO_CMD = false;
            Target.WRITE_CMD = false;
            Target.ERASE_CMD = false;
            Target.ERASE_EXT_CMD = false;
            Target.WRITE_PROTECT_CMD = false;
            Target.WRITE_TEMP_UNPROTECT_CMD = false;
            Target.WRITE_PERM_UNPROTECT_CMD = false;
            Target.READOUT_PERM_PROTECT_CMD = false;
            Target.READOUT_TEMP_UNPROTECT_CMD = false;
            Target.READOUT_PERM_UNPROTECT_CMD = false;
            Target.RXPASSWORD_CMD = false;
            Target.WRITE_FAST_CMD = false;
            Target.PIDLen = 0;

        }
        #endregion
        
        #region Exported functions 

        void donothing(UInt32 value)
        {}

        /// <summary>
        /// Reads Size bytes starting at Address into pData through one READ exchange. It needs
        /// READ_CMD in Target, so STBL_GET must have succeeded first. pData must hold at least Size
        /// bytes. On any Send_RQ error the code is returned unchanged and pData is not touched.
        /// </summary>
        public byte STBL_READ(UInt32 Address, UInt16 Size, byte[] pData)
        {
            // Every public exchange begins with this connection test and returns NO_CON_AVAILABLE
            // before sending anything.
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE ;

            if (!Target.READ_CMD)
                return ERR.CMD_NOT_ALLOWED;

            if (pData == null)
                return ERR.INPUT_PARAMS_MEMORY_ALLOCATION_ERROR ;

            // Every public method builds a fresh request this way. Send_RQ reads replies into
            // RQ.data and RQ.target, so the shared Target is changed only where Send_RQ copies
            // into it.
            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];

            RQ.cmd = CMD.READ_CMD;
            RQ.address = Address;

            

            // Odd sizes are rounded up by one, so 255 bytes are read as 256. The size check comes
            // after the rounding, and only the requested bytes are copied into pData.
            UInt16 RequestedSize = Size;
            if ((Size % 2) != 0)
            {
                Size = (UInt16)(Size + 1);
            }

            if (Size > MAX_DATA_SIZE)
                return ERR.INPUT_PARAMS_ERROR ;

            RQ.length = Size;            

            for(int i=0;i<MAX_DATA_SIZE ;i++) RQ.data[i] = 0xFF;

            // Send_RQ runs the address phase, then the count phase, then reads RQ.length bytes
            // into RQ.data.
            Byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }

            Array.Copy(RQ.data, pData, RequestedSize);

            return ERR.SUCCESS; 
        }
        
        /// <summary>
        /// Sends the permanent write-unprotect command. Send_RQ requires two acknowledges: one for
        /// the command itself and a second one that the target sends afterwards. It is gated on
        /// WRITE_PERM_UNPROTECT_CMD.
        /// </summary>
        public byte STBL_WRITE_PERM_UNPROTECT()
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (!Target.WRITE_PERM_UNPROTECT_CMD)
                return ERR.CMD_NOT_ALLOWED;

            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];

            RQ.cmd = CMD.WRITE_PERM_UNPROTECT_CMD;

            Byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }           

            return ERR.SUCCESS;
        }

        /// <summary>
        /// Sends the synchronisation byte 0x7F and uses the first answer to decide which
        /// acknowledge byte the session uses. It needs no Target flags and changes none.
        /// </summary>
        public byte STBL_INIT_BL()
        {
            byte[] checkStatus = new byte[1];

            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            checkStatus[0] = CMD.INIT_CON;

            // If either the send or the read falls short, the method returns SEND_FAIL or
            // READ_FAIL with ACK and ACK_VALUE unchanged.
            if (Cur_COM.sendData(1, checkStatus) != 1)
                return ERR.SEND_FAIL;

            if (1 != Cur_COM.receiveData(1, checkStatus))
            {
                return ERR.READ_FAIL;
            }
            // One leading zero byte is skipped and the next byte is taken as the answer. A second
            // zero falls into the default branch.
            if (checkStatus[0] == 0)
            {
                if (1 != Cur_COM.receiveData(1, checkStatus))
                {
                    return ERR.READ_FAIL;
                }
            }

            // 0x79 selects ST79 mode with ACK 0x79 and NACK 0x1F. Any other byte is stored as ACK,
            // ACK_VALUE becomes UNDEFINED and UNRECOGNIZED_DEVICE is returned. Later Send_RQ calls
            // still run and compare replies against that stored byte.
            switch (checkStatus[0])
            {
                case 0x79:
                    {
                        ACK_VALUE = ACKS.ST79;
                        ACK = 0x79;
                        NACK = 0x1F;
                        break;
                    }
                default:
                    {
                        ACK_VALUE = ACKS.UNDEFINED;
                        ACK = checkStatus[0];
                        return ERR.UNRECOGNIZED_DEVICE;
                    }
            }

           

            return ERR.SUCCESS;
        }

        /// <summary>
        /// Asks the target for its version and command list and copies them into Version[0] and
        /// pCmds. Send_RQ also stores the same reply into Target, which is what enables the other
        /// methods. This is the one request not gated on a Target flag. Version needs at least one
        /// element.
        /// </summary>
        public byte STBL_GET(byte[] Version, ref Commands pCmds)
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (Version == null)
                return ERR.INPUT_PARAMS_MEMORY_ALLOCATION_ERROR;

            
            // Only ST79 mode sends anything. In UNDEFINED mode the method returns SUCCESS with
            // Version, pCmds and Target left untouched, so every flag stays false.
            if (ACK_VALUE == ACKS.ST79)
            {
                STBL_Request RQ = new STBL_Request();
                RQ.target = new TARGET_DESCRIPTOR();
                RQ.target.PID = new Byte[MAX_PIDLEN];
                RQ.data = new byte[MAX_DATA_SIZE];

                RQ.cmd = CMD.GET_CMD;

                byte STBLret = Send_RQ(ref RQ);

                if (STBLret != ERR.SUCCESS)
                {
                    return STBLret;
                }

                // pCmds mirrors the descriptor flags except SET_SPEED_CMD, which is not copied.
                // READOUT_PERM_PROTECT_CMD feeds READOUT_PROTECT_CMD.
                Version[0] = RQ.target.Version;
                pCmds.GET_CMD = RQ.target.GET_CMD;
                pCmds.GET_VER_ROPS_CMD = RQ.target.GET_VER_ROPS_CMD;
                pCmds.GET_ID_CMD = RQ.target.GET_ID_CMD;
                pCmds.READ_CMD = RQ.target.READ_CMD;
                pCmds.GO_CMD = RQ.target.GO_CMD;
                pCmds.WRITE_CMD = RQ.target.WRITE_CMD;
                pCmds.ERASE_CMD = RQ.target.ERASE_CMD;
                pCmds.ERASE_EXT_CMD = RQ.target.ERASE_EXT_CMD;
                pCmds.WRITE_PROTECT_CMD = RQ.target.WRITE_PROTECT_CMD;
                pCmds.WRITE_TEMP_UNPROTECT_CMD = RQ.target.WRITE_TEMP_UNPROTECT_CMD;
                pCmds.WRITE_PERM_UNPROTECT_CMD = RQ.target.WRITE_PERM_UNPROTECT_CMD;
                pCmds.READOUT_PROTECT_CMD = RQ.target.READOUT_PERM_PROTECT_CMD;
                pCmds.READOUT_TEMP_UNPROTECT_CMD = RQ.target.READOUT_TEMP_UNPROTECT_CMD;
                pCmds.READOUT_PERM_UNPROTECT_CMD = RQ.target.READOUT_PERM_UNPROTECT_CMD;
                pCmds.RXPASSWORD_CMD = RQ.target.RXPASSWORD_CMD;
                pCmds.WRITE_FAST_CMD = RQ.target.WRITE_FAST_CMD;

                return ERR.SUCCESS;
            }
            return ERR.SUCCESS;
        }
      
        /// <summary>
        /// Reads the version and the two read-protection bytes, gated on GET_VER_ROPS_CMD. The ROP
        /// bytes come from the request descriptor. Version is read from Target, which Send_RQ has
        /// just overwritten from the same reply.
        /// </summary>
        public byte STBL_GET_VER_ROPS(ref byte Version, ref byte ROPEnabled, ref byte ROPDisabled)
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE ;

            if (!Target.GET_VER_ROPS_CMD)
                return ERR.CMD_NOT_ALLOWED ;

            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];
        
            RQ.cmd = CMD.GET_VER_ROPS_CMD;

            byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }

            ROPEnabled = RQ.target.ROPE;
            ROPDisabled = RQ.target.ROPD;
            Version = Target.Version;

            return ERR.SUCCESS;
        }

        /// <summary>
        /// Erases NbSectors sectors whose numbers are packed two bytes each in pSectors. NbSectors
        /// 0xFFFF erases everything, and pSectors may then be null. Only the extended erase is used
        /// here: a target that lists only ERASE_CMD gets CMD_NOT_ALLOWED, and STBL_ERASEALL is the
        /// path for that command.
        /// </summary>
        public byte STBL_ERASE(UInt16 NbSectors, byte[] pSectors)
        {
	
	        int i, j;
	        UInt16 EraseEntireNbOfGroup;
	        UInt16 EraseIndividualSector;
	        byte ret;

            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if ((!Target.ERASE_EXT_CMD) && (!Target.ERASE_CMD))
                return ERR.CMD_NOT_ALLOWED;

            // Zero sectors are rejected before anything is sent.
            if (NbSectors == 0)
                return ERR.INPUT_PARAMS_ERROR;

            if ((pSectors == null) && (NbSectors != 0xFFFF))
                return ERR.INPUT_PARAMS_MEMORY_ALLOCATION_ERROR;

	        if (Target.ERASE_EXT_CMD)
	        {
                STBL_Request RQ = new STBL_Request();
                RQ.target = new TARGET_DESCRIPTOR();
                RQ.target.PID = new Byte[MAX_PIDLEN];
                RQ.data = new byte[MAX_DATA_SIZE];

                RQ.cmd = CMD.ERASE_EXT_CMD;

                if (NbSectors == 0xFFFF)
                {
                    RQ.wbSectors = NbSectors;
                    RQ.length = 0;
                    ret = Send_RQ(ref RQ);
                    if( ret != ERR.SUCCESS)
                        return ret;                
                }
                else
                {
                    // Sectors go out in batches of ten followed by one short batch. For NbSectors
                    // 23 that is two batches from pSectors[0..19] and [20..39], then three sectors
                    // from [40..45]. A failing batch returns at once, after the earlier batches
                    // have already been sent.
                    EraseEntireNbOfGroup = (UInt16)(NbSectors / 10);	
		            EraseIndividualSector = (UInt16)(NbSectors % 10);

		            if (EraseEntireNbOfGroup > 0)
		            {
			            for (i = 0; i < EraseEntireNbOfGroup;i++ )
			            {                
                            // length and wbSectors both carry the batch size. Send_RQ sizes the
                            // frame from length but loops over wbSectors, so the two must match.
                            RQ.length = 10;
                            RQ.wbSectors = 10;
                            // The same RQ.data buffer serves every batch, and each batch
                            // overwrites its first 20 bytes.
                            for (j = 0; j < 10 * 2; j++)
                                RQ.data[j] = pSectors[i * 10 * 2 + j];

                            ret = Send_RQ(ref RQ);
                            if (ret != ERR.SUCCESS)
                                return ret;   
			            }
		            }

		            if (EraseIndividualSector > 0)
		            {
                        RQ.length = EraseIndividualSector;
                        RQ.wbSectors = EraseIndividualSector;
              
                        // pSectors must hold 2 * NbSectors bytes, or this indexing throws.
                        for (j = 0; j < (EraseIndividualSector*2); j++)
                            RQ.data[j] = pSectors[EraseEntireNbOfGroup * 10 * 2 + j];

                        ret = Send_RQ(ref RQ);
                        if (ret != ERR.SUCCESS)
                            return ret;
		            }
                }
	        }
	        else if (Target.ERASE_CMD)
	        {
                    return ERR.CMD_NOT_ALLOWED;
	        }
	        return ERR.SUCCESS;
        }

        /// <summary>
        /// Mass-erases with whichever erase command the target lists, preferring the extended one.
        /// ERASE_EXT_CMD with wbSectors 0xFFFF sends FF FF 00; ERASE_CMD with nbSectors 0xFF sends
        /// FF 00.
        /// </summary>
        public byte STBL_ERASEALL()
        {

            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if ((!Target.ERASE_EXT_CMD) && (!Target.ERASE_CMD))
                return ERR.CMD_NOT_ALLOWED;

            if (Target.ERASE_EXT_CMD)
            {
                STBL_Request RQ = new STBL_Request();
                RQ.target = new TARGET_DESCRIPTOR();
                RQ.target.PID = new Byte[MAX_PIDLEN];
                RQ.data = new byte[MAX_DATA_SIZE];

                RQ.cmd = CMD.ERASE_EXT_CMD;
                RQ.wbSectors = 0xFFFF;
                RQ.length = 0;
                byte ret = Send_RQ(ref RQ);
                if (ret != ERR.SUCCESS)
                    return ret;                
            }
            else
                if (Target.ERASE_CMD)
            {
                STBL_Request RQ = new STBL_Request();
                RQ.target = new TARGET_DESCRIPTOR();
                RQ.target.PID = new Byte[MAX_PIDLEN];
                RQ.data = new byte[MAX_DATA_SIZE];

                RQ.cmd = CMD.ERASE_CMD;
                RQ.nbSectors = 0xFF;
                RQ.length = 0;

                byte ret = Send_RQ(ref RQ);

                if (ret != ERR.SUCCESS)
                    return ret; 
            }
            return ERR.SUCCESS;
        }

        /// <summary>
        /// Writes size bytes from pData at address in one WRITE exchange, gated on WRITE_CMD. pData
        /// must hold at least size bytes, and one call carries at most 256 bytes after rounding to
        /// even.
        /// </summary>
        public byte STBL_WRITE(UInt32 address, UInt16 size, byte[] pData )
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (!Target.WRITE_CMD)
                return ERR.CMD_NOT_ALLOWED;

            if (pData == null)
                return ERR.INPUT_PARAMS_MEMORY_ALLOCATION_ERROR;

            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];

            RQ.cmd = CMD.WRITE_CMD;
            RQ.address = address;

            // An odd size rounds up to the next even one. Only the requested bytes are copied from
            // pData into a buffer filled with 0xFF first, so the padding byte is an erased-flash byte.
            UInt16 RequestedSize = size;
            if ((size % 2) != 0)
            {
                size = (UInt16)(size + 1);
            }

            if (size > MAX_DATA_SIZE)
                return ERR.INPUT_PARAMS_ERROR ;

            RQ.length = size;

            for (int i = 0; i < MAX_DATA_SIZE; i++) RQ.data[i] = 0xFF;
            Array.Copy(pData, RQ.data, RequestedSize);

            Byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }

            return ERR.SUCCESS;
        }
    
        /// <summary>
        /// Uses the same size and padding rules as STBL_WRITE, but sends WRITE_FAST_CMD and is
        /// gated on that flag. Send_RQ frames both commands the same way.
        /// </summary>
        public byte STBL_WRITE_FAST(UInt32 address, UInt16 size, byte[] pData)
        {

            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (!Target.WRITE_FAST_CMD)
                return ERR.CMD_NOT_ALLOWED;

            if (pData == null)
                return ERR.INPUT_PARAMS_MEMORY_ALLOCATION_ERROR;

            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];

            RQ.cmd = CMD.WRITE_FAST_CMD;
            RQ.address = address;

            UInt16 RequestedSize = size;
            if ((size % 2) != 0)
            {
                size = (UInt16)(size + 1);
            }

            if (size > MAX_DATA_SIZE)
                return ERR.INPUT_PARAMS_ERROR;

            RQ.length = size;
            for (int i = 0; i < MAX_DATA_SIZE; i++) RQ.data[i] = 0xFF;
            Array.Copy(pData, RQ.data, RequestedSize);

            Byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }

            return ERR.SUCCESS;
        }
        
        //Write MemBuffer into Address with Length%4
        public byte STBL_DNLOAD(UInt32 Address, byte[] pData, UInt32 Length, bool bTruncateLeadFFForDnLoad)
        {
            // Programs Length bytes of pData starting at Address. Whole 256-byte blocks go
            // straight through STBL_WRITE, and a shorter tail is padded to a multiple of four by
            // reading the target first. pData must hold Length bytes. Blocks need WRITE_CMD, and
            // the tail also needs READ_CMD.
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (!Target.WRITE_CMD)
                return ERR.CMD_NOT_ALLOWED;

            Progress = 0;
            byte STBLret=ERR.SUCCESS;
            byte[] writeBuffer = new byte[MAX_DATA_SIZE];
            byte[] emptyBuffer = new byte[MAX_DATA_SIZE];

            // For Length 600, DataCount is 2 and DataRemain is 88, so blocks go to Address and
            // Address+256 and the tail starts at Address+512.
            UInt32 DataCount = Length / MAX_DATA_SIZE;
            UInt32 DataRemain = Length % MAX_DATA_SIZE;
            UInt32 DataWrite;
            DataWrite = DataRemain;

            // Pattern of 0xFF bytes used to decide whether a block can be skipped.
            for (int i = 0; i < emptyBuffer.Length; i++ )emptyBuffer[i] = 0xFF;

            if (DataCount > 0)
            {
                for (int i = 1; i <= DataCount; i++)
                {
                    //copying by 256 bytes into writeBuffer
                    for (int j=0; j < MAX_DATA_SIZE; j++ )
                      writeBuffer[j] = pData[j + (i - 1) * MAX_DATA_SIZE];

                    //Don't send the buffer if it's already empty
                    bool bIsBufferEmpty = false;
                    // With bTruncateLeadFFForDnLoad set, a block made entirely of 0xFF is not
                    // sent. The scan stops at the first other byte, so nI reaches MAX_DATA_SIZE
                    // only for an all-0xFF block.
                    if( bTruncateLeadFFForDnLoad )
                    {
                        int nI;
                        for (nI = 0; nI < MAX_DATA_SIZE; nI++)
                        {
                            if (writeBuffer[nI] != emptyBuffer[nI])
                                break;
                        }

                        if (nI == MAX_DATA_SIZE)
                            bIsBufferEmpty = true;
                    }
                    if (false == bIsBufferEmpty)
                    {
                        STBLret = STBL_WRITE(Address, (UInt16)MAX_DATA_SIZE, writeBuffer);
                        if (STBLret != ERR.SUCCESS)
                        {
                            return STBLret;
                        }
                    }

                    // Address and progress advance even for skipped blocks, so later blocks still
                    // land at their offsets and the reported total counts every block.
                    Address = Address + MAX_DATA_SIZE;
                    Progress = Progress + MAX_DATA_SIZE;
                    handler(MAX_DATA_SIZE);
                }
            }

            if (DataRemain > 0)
            {
                for (int i = 0; i < MAX_DATA_SIZE; i++)
                    writeBuffer[i] = 0xFF;

                // DataWrite becomes DataRemain rounded up to the next multiple of four, or four
                // more when it is already aligned: 90 gives 92, 88 gives 92, and 252 gives 256.
                // The largest result is 256, so the tail fits one WRITE, and being even it is not
                // rounded again by STBL_READ or STBL_WRITE.
                UInt32 dataRemainMod4 = DataRemain % 4;
                UInt32 padding = 4 - dataRemainMod4;
                DataWrite = DataWrite + padding;

                // The padded range is read back from the target first, so the bytes past the tail
                // are written back with the values the device already holds rather than with the
                // 0xFF fill.
                STBLret = STBL_READ(Address, (UInt16)DataWrite, writeBuffer);

                if (STBLret != ERR.SUCCESS)
                {
                    return STBLret;
                }

                // Only the DataRemain real bytes overwrite the read-back copy; the padding keeps
                // what was read.
                for (int i = 0; i < DataRemain; i++)
                {
                    writeBuffer[i] = pData[i + DataCount * MAX_DATA_SIZE];
                }

                //Don't send the buffer if it's alreay empty
                bool bIsBufferEmpty = false;
                if (bTruncateLeadFFForDnLoad)
                {
                    int nI;
                    // Only the real tail bytes are tested, so padding read from the device does
                    // not affect the skip decision.
                    for (nI = 0; nI < DataRemain; nI++)
                    {
                        if (writeBuffer[nI] != emptyBuffer[nI])
                            break;
                    }

                    if (nI == DataRemain)
                        bIsBufferEmpty = true;
                }
                if (false == bIsBufferEmpty)
                {
                    STBLret = STBL_WRITE(Address, (UInt16)DataWrite, writeBuffer);
                    if (STBLret != ERR.SUCCESS)
                    {
                        return STBLret;
                    }
                }

                // Progress counts DataRemain, not the padded DataWrite.
                Progress = Progress + DataRemain ;
                handler(DataRemain);
            }
            // If every block was skipped and there is no tail, this returns SUCCESS.
            return STBLret;
        }

        /// <summary>
        /// Reads Length bytes from Address into pData in 256-byte blocks plus one shorter tail,
        /// reporting each step through handler. pData must hold at least Length bytes. A failed
        /// read returns at once, with earlier blocks already copied into pData.
        /// </summary>
        public byte STBL_UPLOAD(UInt32 Address, byte[] pData, UInt32 Length)
        { 
            byte STBLret = ERR.SUCCESS;

            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;


            if (!Target.READ_CMD)
                return ERR.CMD_NOT_ALLOWED;


	        byte[] readBuffer = new byte[MAX_DATA_SIZE];


            // For Length 600 this gives two full blocks, and the 88-byte tail is copied to
            // pData[512].
            UInt32 DataCount = Length / MAX_DATA_SIZE;
            UInt32 DataRemain = Length % MAX_DATA_SIZE;
            Progress = 0;

            if (DataCount > 0)
            {
                for (int i = 1; i <= DataCount; i++)
                {
                    // read data from address
                    STBLret = STBL_READ(Address, (UInt16)MAX_DATA_SIZE, readBuffer);
                    if (STBLret != ERR.SUCCESS)
                    {
                        return STBLret;
                    }

                    Array.Copy(readBuffer, 0, pData, (i - 1) * MAX_DATA_SIZE, MAX_DATA_SIZE);

                    Address = Address + MAX_DATA_SIZE;

                   Progress = Progress + MAX_DATA_SIZE;
                    handler(MAX_DATA_SIZE);
		        }
	        }

           if (DataRemain > 0)
           {
               for (int i = 0; i < MAX_DATA_SIZE; i++) readBuffer[i] = 0xFF;
               // STBL_READ reads an odd tail as one extra byte, but only DataRemain bytes reach
               // readBuffer and then pData.
               STBLret = STBL_READ(Address, (UInt16)DataRemain, readBuffer);
               if (STBLret != ERR.SUCCESS)
               {
                   return STBLret;
               }

               Array.Copy(readBuffer, 0, pData, DataCount * MAX_DATA_SIZE, DataRemain);

               Progress = Progress + DataRemain;
               handler(DataRemain);
           }
            return STBLret;
        }

        /// <summary>
        /// Reads the product ID: size receives the byte count and pID the bytes. It is gated on
        /// GET_ID_CMD. pID must hold as many bytes as the target reports, which is N + 1 for a
        /// reported N.
        /// </summary>
        public byte STBL_GET_ID(ref UInt16 size, byte[] pID)
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (!Target.GET_ID_CMD)
                return ERR.CMD_NOT_ALLOWED;

            if (pID == null)
                return ERR.INPUT_PARAMS_MEMORY_ALLOCATION_ERROR;
          
            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];

            RQ.cmd = CMD.GET_ID_CMD;

            Byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }
          
            size = RQ.target.PIDLen;
            if (pID != null)
            {
                for (int i = 0; i < size; i++)
                    pID[i] = RQ.target.PID[i];
            }

            return ERR.SUCCESS;
        }

        /// <summary>
        /// Asks the target to jump to Address, gated on GO_CMD. Success means both the command and
        /// the address frame were acknowledged.
        /// </summary>
        public byte STBL_GO(UInt32 Address)
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (!Target.GO_CMD)
                return ERR.CMD_NOT_ALLOWED;


            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];

            RQ.cmd = CMD.GO_CMD;
            RQ.address = Address;


            Byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }

            return ERR.SUCCESS;
        }

        /// <summary>
        /// Sends size bytes of password with the RX_PASSWORD command. Send_RQ frames them as a
        /// count byte (size - 1), the bytes and an XOR checksum. password must hold at least size
        /// bytes.
        /// </summary>
        public byte STBL_TXPASSWORD(UInt16 size, byte[] password)
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            if (!Target.RXPASSWORD_CMD)
                return ERR.CMD_NOT_ALLOWED;

            if (password == null)
                return ERR.INPUT_PARAMS_MEMORY_ALLOCATION_ERROR;

            // size is compared with 256 as given, without the even rounding the write methods
            // apply.
            if (size > MAX_DATA_SIZE)
                return ERR.INPUT_PARAMS_ERROR ;

            STBL_Request RQ = new STBL_Request();
            RQ.target = new TARGET_DESCRIPTOR();
            RQ.target.PID = new Byte[MAX_PIDLEN];
            RQ.data = new byte[MAX_DATA_SIZE];

            RQ.cmd = CMD.RX_PASSWORD;
            RQ.length = size;
            Array.Copy(password, RQ.data, size);

            Byte STBLret = Send_RQ(ref RQ);

            if (STBLret != ERR.SUCCESS)
            {
                return STBLret;
            }

            return ERR.SUCCESS;
        }

        /// <summary>
        /// Opens the port named in the constructor without testing isConnected first, and returns
        /// CANT_OPEN_COM when open reports failure.
        /// </summary>
        public byte STBL_COM_OPEN()
        {
            if (!Cur_COM.open())
                return ERR.CANT_OPEN_COM;
            return ERR.SUCCESS;
        }

        /// <summary>
        /// Closes without testing isConnected and always returns SUCCESS.
        /// </summary>
        public byte STBL_COM_CLOSE()
        {
            Cur_COM.close();
            return ERR.SUCCESS;
        }

        /// <summary>
        /// Passes the framing settings straight to the serial wrapper; this is only allowed on a
        /// connected port.
        /// </summary>
        public byte STBL_COM_SETPAR(int baudrate,  System.IO.Ports.Parity parity, int databits, System.IO.Ports.StopBits stopbits, System.IO.Ports.Handshake protocol)
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE ;

            Cur_COM.setparams(baudrate, parity, databits, stopbits, protocol);
            return ERR.SUCCESS ;
        }

        /// <summary>
        /// Sets the wrapper's read timeout. STBL_SETBLMODE temporarily changes the same setting and
        /// then restores it.
        /// </summary>
        public byte STBL_COM_SETREADTOUT(int readTimeout)
        {
            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            Cur_COM.setreadtout(readTimeout);

            return ERR.SUCCESS ;
        }

        /// <summary>
        /// Set the boot mode of the target
        /// </summary>
        /// <returns>Status</returns>
        public byte STBL_SETBLMODE(string module_identifier)
        {
            // prevReadTimeElapse keeps 10000 unless getreadtout overwrites it, and it is restored
            // after the exchange.
            int prevReadTimeElapse = 10000;
            string Send_Str = string.Empty;
            // The reply must match Exp_Str character for character, spacing included.
            string Exp_Str = "{ \"command\":\"fw_upgrade\",  \"result\":\"success\"}";
            Send_Str += "{ \"command\":\"fw_upgrade\",";
            Send_Str += "\"module\":\"" + module_identifier + "\"";
            Send_Str += "}";

            if (!Cur_COM.isConnected)
                return ERR.NO_CON_AVAILABLE;

            // The read timeout is set to 2000 only for this exchange and is restored before the
            // reply is examined, whatever was received.
            Cur_COM.getreadtout(ref prevReadTimeElapse);
            Cur_COM.setreadtout(2000);

            byte[] data = System.Text.Encoding.ASCII.GetBytes(Send_Str);
            // The send and receive counts are not checked here. Any problem shows up only through
            // the comparison below, which returns CMD_FAIL.
            Cur_COM.sendData((uint)data.Length, data);

            // Exactly Exp_Str.Length bytes are requested, since ASCII encodes one byte per
            // character.
            data = new byte[Exp_Str.Length];
            Cur_COM.receiveData((uint)data.Length, data);

            Cur_COM.setreadtout(prevReadTimeElapse);

            string res = System.Text.Encoding.ASCII.GetString(data);

            if (!res.Equals(Exp_Str))
                return ERR.CMD_FAIL;


            return ERR.SUCCESS;
        }

        #endregion

        #region Private functions
        /// <summary>
        /// Runs one complete bootloader exchange for pRQ.cmd and returns an ERR code. The common
        /// header sends the command byte, plus its bitwise complement in ST79 mode, so READ_CMD
        /// 0x11 goes out as 11 EE. In that mode a reply other than ACK gives CMD_NOT_ALLOWED. The
        /// switch then runs the command-specific phase, reading from and writing into pRQ. A
        /// command with no case finishes after the header with SUCCESS.
        /// </summary>
        private byte Send_RQ(ref STBL_Request pRQ )
        {
            UInt32 cnt = 1;
	        byte STBLret=ERR.SUCCESS;
         
	
	        if(!Cur_COM.isConnected)
		        return ERR.NO_CON_AVAILABLE ;
         
           byte[] Byte_to_send = new byte[2];

            Byte_to_send[0] = pRQ.cmd;

            if (ACK_VALUE == ACKS.ST79)
            {
                Byte_to_send[1] = (byte)~pRQ.cmd;
                cnt = 2;
            }

           
	        if(Cur_COM.sendData(cnt,Byte_to_send) != cnt)
	        {
		        return ERR.SEND_FAIL ;
	        }
           
	        cnt = 1;


            byte[] Byte_to_read;
            // In UNDEFINED mode the first acknowledge is not read, so the next byte read belongs
            // to the command phase.
            if (ACK_VALUE == ACKS.ST79)
            {
                Byte_to_read = new byte[cnt];
                if (cnt != Cur_COM.receiveData(1, Byte_to_read))
                {
                    return ERR.READ_FAIL;
                }
                if (Byte_to_read[0] != ACK)
                {
                    return ERR.CMD_NOT_ALLOWED;
                }
            }
	        
	        switch( pRQ.cmd )
	        {
	        case CMD.GET_CMD:
                {
                    // Starts from a copy of Target so that fields the GET reply does not carry,
                    // such as ROPE, ROPD and PID, keep their cached values. Every command flag is
                    // then cleared, so only the commands listed in this reply end up enabled.
                    targetCopy(Target, ref pRQ.target);

                    pRQ.target.ERASE_CMD = false;
                    pRQ.target.ERASE_EXT_CMD = false;
                    pRQ.target.WRITE_CMD = false;
                    pRQ.target.WRITE_FAST_CMD = false;
                    pRQ.target.WRITE_PERM_UNPROTECT_CMD = false;
                    pRQ.target.WRITE_TEMP_UNPROTECT_CMD = false;
                    pRQ.target.WRITE_PROTECT_CMD = false;
                    pRQ.target.RXPASSWORD_CMD = false;
                    pRQ.target.SET_SPEED_CMD = false;
                    pRQ.target.GET_CMD = false;
                    pRQ.target.GET_VER_ROPS_CMD = false;
                    pRQ.target.GET_ID_CMD = false;
                    pRQ.target.READ_CMD = false;
                    pRQ.target.GO_CMD = false;
                    pRQ.target.READOUT_PERM_PROTECT_CMD = false;
                    pRQ.target.READOUT_TEMP_UNPROTECT_CMD = false;
                    pRQ.target.READOUT_PERM_UNPROTECT_CMD = false;

                    // The reply read here is a count byte N, a version byte, N command bytes and a
                    // final ACK. For N 3 with bytes 00 11 31, GET, READ and WRITE are enabled.
                    byte[] readCmd = new byte[1];
                    if (Cur_COM.receiveData(1, readCmd) != 1)
                    {
                        return ERR.READ_FAIL;
                    }
                    pRQ.target.CmdCount = readCmd[0];

                    if (Cur_COM.receiveData(1, readCmd) != 1)
                    {
                        return ERR.READ_FAIL;
                    }
                    pRQ.target.Version = readCmd[0];

                    // CmdCount is a single byte, so at most 255 command bytes are read.
                    byte[] Available_cmd = new byte[pRQ.target.CmdCount];
                    if (Cur_COM.receiveData(pRQ.target.CmdCount, Available_cmd) != pRQ.target.CmdCount)
                    {
                        return ERR.READ_FAIL;
                    }

                    for (int i = 0; i < pRQ.target.CmdCount; i++)
                    {
                        // Unknown command bytes match no case and are ignored; a byte listed twice
                        // just sets its flag again.
                        switch (Available_cmd[i])
                        {
                            case CMD.GET_CMD:
                            pRQ.target.GET_CMD = true;
                            break;
                            case CMD.GET_VER_ROPS_CMD:
                            pRQ.target.GET_VER_ROPS_CMD = true;
                            break;
                            case CMD.GET_ID_CMD:
                            pRQ.target.GET_ID_CMD = true;
                            break;
                            case CMD.READ_CMD:
                            pRQ.target.READ_CMD = true;
                            break;
                            case CMD.GO_CMD:
                            pRQ.target.GO_CMD = true;
                            break;
                            case CMD.WRITE_CMD:
                            pRQ.target.WRITE_CMD = true;
                            break;
                            case CMD.ERASE_CMD:
                            pRQ.target.ERASE_CMD = true;
                            break;
                            case CMD.ERASE_EXT_CMD:
                            pRQ.target.ERASE_EXT_CMD = true;
                            break;
                            case CMD.WRITE_PROTECT_CMD:
                            pRQ.target.WRITE_PROTECT_CMD = true;
                            break;
                            case CMD.WRITE_TEMP_UNPROTECT_CMD:
                            pRQ.target.WRITE_TEMP_UNPROTECT_CMD = true;
                            break;
                            case CMD.WRITE_PERM_UNPROTECT_CMD:
                            pRQ.target.WRITE_PERM_UNPROTECT_CMD = true;
                            break;
                            case CMD.READOUT_PROTECT_CMD:
                            pRQ.target.READOUT_PERM_PROTECT_CMD = true;
                            break;
                            case CMD.READOUT_TEMP_UNPROTECT_CMD:
                            pRQ.target.READOUT_TEMP_UNPROTECT_CMD = true;
                            break;
                            case CMD.READOUT_PERM_UNPROTECT_CMD:
                            pRQ.target.READOUT_PERM_UNPROTECT_CMD = true;
                            break;
                            case CMD.RX_PASSWORD:
                            pRQ.target.RXPASSWORD_CMD = true;
                            break;
                            case CMD.WRITE_FAST_CMD:
                            pRQ.target.WRITE_FAST_CMD = true;
                            break;
                        }
                    }

                    byte[] ReadByte = new byte[1];
                    if (Cur_COM.receiveData(1, ReadByte) != 1)
                    {
                        return ERR.READ_FAIL;
                    }

                    // A reply without the trailing ACK gives CMD_FAIL and leaves Target as it was.
                    // Only an acknowledged reply is copied back.
                    if (ReadByte[0] != ACK)
                    {
                        STBLret = ERR.CMD_FAIL;
                        break;
                    }

                targetCopy(pRQ.target, ref Target);
                }
	            break;

	        case CMD.GO_CMD:
                {
                    // Address frame shared by GO, WRITE and READ: four bytes, most significant
                    // first, then their XOR. Address 0x20001000 goes out as 20 00 10 00 30.
                    byte Checksum = 0;
                    cnt = 5;
                    byte[] ByteArry = new byte[5];

                    ByteArry[0] = (byte)((pRQ.address >> 24) & (0xFF));
                    ByteArry[1] = (byte)((pRQ.address >> 16) & (0xFF));
                    ByteArry[2] = (byte)((pRQ.address >> 8) & (0xFF));
                    ByteArry[3] = (byte)((pRQ.address >> 0) & (0xFF));

                    Checksum ^= ByteArry[0];
                    Checksum ^= ByteArry[1];
                    Checksum ^= ByteArry[2];
                    Checksum ^= ByteArry[3];
                    ByteArry[4] = Checksum;

                    if (Cur_COM.sendData(cnt, ByteArry) != cnt)
                    {
                        return ERR.SEND_FAIL;
                    }

                    if (Cur_COM.receiveData(1, ByteArry) != 1)
                    {
                        return ERR.READ_FAIL;
                    }
                    if (ByteArry[0] != ACK)
                    {
                        return ERR.CMD_FAIL;
                    }
                }
                break;

            case CMD.GET_VER_ROPS_CMD:
                {
                    // Copies Target first so that the command flags survive when the updated
                    // descriptor is written back.
                    targetCopy(Target, ref pRQ.target);
                    byte[] readCmd = new byte[1];
                    if (Cur_COM.receiveData(1, readCmd) != 1)
                    {
                        return ERR.READ_FAIL;
                    }
                    pRQ.target.Version = readCmd[0];

                    if (Cur_COM.receiveData(1, readCmd) != 1)
                    {
                        return ERR.READ_FAIL;
                    }
                    // The bytes arrive in the order version, ROPE, ROPD.
                    pRQ.target.ROPE = readCmd[0];

                    if (Cur_COM.receiveData(1, readCmd) != 1)
                    {
                        return ERR.READ_FAIL;
                    }
                    pRQ.target.ROPD = readCmd[0];

                    // The fourth byte must be ACK; otherwise CMD_FAIL is returned and Target keeps
                    // its previous version and ROP values.
                    if (Cur_COM.receiveData(1, readCmd) != 1)
                    {
                        return ERR.READ_FAIL;
                    }

                    if (readCmd[0] != ACK)
                    {
                        return ERR.CMD_FAIL;
                    }
                    targetCopy(pRQ.target, ref Target);
                }
                break;

            case CMD.ERASE_EXT_CMD:            
            {
                // Three bytes cover the special-erase frame; the sector-list branch enlarges both
                // the array and the count.
                cnt = 3;
                byte[] ByteArry_Erase_Ex = new byte[3];
                
                //FF   = extended erase mass erase 
                //xx   = NbSectors -1 (byte 1 of cnt)
                //xx   = NbSectors -1 (byte 2 of cnt) 
                //xx   = Checksum(with byte 1 and 2 of cnt)
            
                if ((pRQ.wbSectors & 0xFF00) == 0xFF00)
                {
                    // A high byte of 0xFF marks a special erase. The two bytes of wbSectors go out
                    // as they are, followed by their XOR, so 0xFFFF sends FF FF 00.
                    ByteArry_Erase_Ex[0] = (byte)(pRQ.wbSectors >> 8);
                    ByteArry_Erase_Ex[1] = (byte)(pRQ.wbSectors);
                    ByteArry_Erase_Ex[2] = (byte)(ByteArry_Erase_Ex[0] ^ ByteArry_Erase_Ex[1]);
                }
                else
                {
                    byte init = 0;
                    // The frame is the count (wbSectors - 1) as two bytes, two bytes per sector,
                    // then one checksum byte over all of them. It is sized from length but filled
                    // from wbSectors, which the callers set equal.
                    ByteArry_Erase_Ex = new byte[3 + 2 * pRQ.length];

                    for (int i = 0; i < ByteArry_Erase_Ex.Length; i++)
                        ByteArry_Erase_Ex[i] = 0xFF;

                    ByteArry_Erase_Ex[0] = (byte)((pRQ.wbSectors - 1) >> 8);
                    ByteArry_Erase_Ex[1] = (byte)(pRQ.wbSectors - 1);
                    init ^= ByteArry_Erase_Ex[0];
                    init ^= ByteArry_Erase_Ex[1];

                    // Each sector number is taken from data low byte first and sent high byte
                    // first. For wbSectors 2 and data 05 00 06 00, the frame is 00 01 00 05 00 06
                    // 02.
                    for (int i = 2; i <= (2 * pRQ.wbSectors); i = i + 2)
                    {
                        ByteArry_Erase_Ex[i] = pRQ.data[i - 1];
                        ByteArry_Erase_Ex[i + 1] = pRQ.data[i - 2];
                        init ^= ByteArry_Erase_Ex[i];
                        init ^= ByteArry_Erase_Ex[i + 1];
                    }
                    ByteArry_Erase_Ex[(2 * pRQ.wbSectors) + 2] = init;

                    // cnt becomes 3 + 2 * length, which is 23 bytes for a full batch of ten
                    // sectors.
                    cnt= (byte)(cnt + 2 * pRQ.length);
                }

                if(cnt != Cur_COM.sendData(cnt,ByteArry_Erase_Ex))
                {
		            return ERR.SEND_FAIL;
	            }
                if(1 != Cur_COM.receiveData(1,ByteArry_Erase_Ex))
	            {
		            return ERR.READ_FAIL;
	            }
	            // A non-ACK reply sets CMD_FAIL; the break leaves the switch and the status is
	            // returned at the end.
	            if(ByteArry_Erase_Ex[0] != ACK)
	            {
		            STBLret = ERR.CMD_FAIL; 
		            break;
	            }
	        }
	        break;

        case CMD.ERASE_CMD:
           {
	            // Only the 0xFF form is built, sending FF and its complement 00; any other
	            // nbSectors returns CMD_NOT_ALLOWED. length is added to the byte count, and
	            // STBL_ERASEALL sets it to 0.
	            if( pRQ.nbSectors == 0xFF)
	            {
                    byte[] ByteArry_Erase;
		            ByteArry_Erase = new byte[2];
		            
		            ByteArry_Erase[0] = pRQ.nbSectors;
		
		            ByteArry_Erase[1] = (byte)~ByteArry_Erase[0];
		            
		            cnt = 2;
		            if(pRQ.length+cnt != Cur_COM.sendData(cnt+(uint)pRQ.length,ByteArry_Erase))
		            {
			            return ERR.SEND_FAIL ;
		            }
		            if(1 != Cur_COM.receiveData(1,ByteArry_Erase))
		            {
			            return ERR.READ_FAIL;
		            }
		            if(ByteArry_Erase[0] != ACK)
		            {
			            STBLret = ERR.CMD_FAIL ;
			            break;
		            }
		        }
	            else
	            {
                    return ERR.CMD_NOT_ALLOWED;
		        }
	        }
	        break;

        // WRITE and WRITE_FAST share one exchange. First the address frame and its ACK, then a
        // count byte (length - 1), the data bytes, and a checksum equal to the count byte XOR
        // every data byte, then a final ACK. For length 4 and data 01 02 03 04, the count is 03
        // and the checksum is 07.
        case CMD.WRITE_CMD:
	    case CMD.WRITE_FAST_CMD :
            {
	            byte Checksum=0;
	            cnt =5;
                byte[] ByteArry_To_Write = new byte[5];

	            ByteArry_To_Write[0] = (byte)((pRQ.address >> 24) & (0xFF)) ;
                ByteArry_To_Write[1] =  (byte)((pRQ.address >> 16) & (0xFF)) ;
                ByteArry_To_Write[2] =  (byte)((pRQ.address >> 8) & (0xFF));
                ByteArry_To_Write[3] =  (byte)((pRQ.address) & (0xFF)) ;
                     
                Checksum ^= ByteArry_To_Write[0];
		        Checksum ^= ByteArry_To_Write[1]; 
		        Checksum ^= ByteArry_To_Write[2]; 
		        Checksum ^= ByteArry_To_Write[3];	
          		ByteArry_To_Write[4] = Checksum; 

		        if(cnt != Cur_COM.sendData(cnt,ByteArry_To_Write))
		        {
			        return ERR.SEND_FAIL ;
		        }

		        if(1 != Cur_COM.receiveData(1,ByteArry_To_Write))
		        {
			        return ERR.READ_FAIL ; 
		        }
                if (ByteArry_To_Write[0] != ACK)
		        {
			        STBLret = ERR.CMD_FAIL ;
                    break ;
		        }
		        Checksum = 0;
                // The count byte for 256 bytes is 0xFF, so one frame carries 1 to 256 bytes.
                ByteArry_To_Write[0] = (byte)(pRQ.length - 1);
                Checksum = ByteArry_To_Write[0]; 

                if (1 != Cur_COM.sendData(1, ByteArry_To_Write))
                {
                    return ERR.SEND_FAIL;
                }
                for (int i = 0; i < pRQ.length; i++)
                {
                    Checksum ^= pRQ.data[i];
                }

                // Only the first length bytes of the 256-byte data buffer are sent.
                if (Cur_COM.sendData(pRQ.length , pRQ.data) != pRQ.length )
                {
                    return ERR.SEND_FAIL;
                }

		        ByteArry_To_Write[0] = Checksum;
                if (1 != Cur_COM.sendData(1, ByteArry_To_Write))
		        {
			        return ERR.SEND_FAIL ;
		        }
                if (1 != Cur_COM.receiveData(1, ByteArry_To_Write))
		        {
			        return ERR.READ_FAIL ;
                }
                if (ByteArry_To_Write[0] != ACK)
		        {
			        STBLret = ERR.CMD_FAIL ;
                }
	        }
            break;

        case CMD.RX_PASSWORD:
            {
                byte Checksum = 0;

                byte[] ByteArry_To_Write = new byte[1];
                // The password frame has no address phase: a count byte, the bytes and the XOR
                // checksum, then one ACK.
                ByteArry_To_Write[0] = (byte)(pRQ.length - 1);
                Checksum = ByteArry_To_Write[0];
                if (1 != Cur_COM.sendData(1, ByteArry_To_Write))
                {
                    return ERR.SEND_FAIL;
                }
                for (int i = 0; i < pRQ.length; i++)
                {
                    Checksum ^= pRQ.data[i];
                }

                if (Cur_COM.sendData(pRQ.length, pRQ.data) != pRQ.length)
                {
                    return ERR.SEND_FAIL;
                }

                ByteArry_To_Write[0] = Checksum;
                if (1 != Cur_COM.sendData(1, ByteArry_To_Write))
                {
                    return ERR.SEND_FAIL;
                }
                if (1 != Cur_COM.receiveData(1, ByteArry_To_Write))
                {
                    return ERR.READ_FAIL;
                }
                if (ByteArry_To_Write[0] != ACK)
                {
                    STBLret = ERR.CMD_FAIL;
                }
            }
            break;
            
        // After the command's own acknowledge, the target sends a second byte, which must also be
        // ACK.
        case CMD.WRITE_PERM_UNPROTECT_CMD:
	            {
                    byte[] ByteArry_To_Write = new byte[1];
                    if (1 != Cur_COM.receiveData(1, ByteArry_To_Write))
		            {
			            return ERR.READ_FAIL ;
                    }
                    if (ByteArry_To_Write[0] != ACK)
		            {
			            STBLret = ERR.CMD_FAIL ;
		            }
                }
                break;

        case CMD.READ_CMD:
                {
                    // READ sends the address frame and waits for ACK. It then sends the count
                    // (length - 1) with its complement, for example FF 00 for 256 bytes, waits for
                    // a second ACK and reads length bytes into pRQ.data.
                    byte[] ByteArry_To_Write = new byte[5];
                    byte Checksum = 0;
	                cnt = 5;

	                ByteArry_To_Write[0] = (byte)((pRQ.address >> 24) & (0xFF)) ;
                    ByteArry_To_Write[1] = (byte)((pRQ.address >> 16) & (0xFF)) ;
                    ByteArry_To_Write[2] = (byte)((pRQ.address >> 8) & (0xFF)) ;
                    ByteArry_To_Write[3] = (byte)((pRQ.address >> 0) & (0xFF)) ;
                   
                    Checksum ^= ByteArry_To_Write[0];
                    Checksum ^= ByteArry_To_Write[1];
                    Checksum ^= ByteArry_To_Write[2];
                    Checksum ^= ByteArry_To_Write[3]; 
                   	ByteArry_To_Write[4] = Checksum; 

                    if (cnt != Cur_COM.sendData(cnt, ByteArry_To_Write))
                    {
                        return ERR.SEND_FAIL;
                    }

                    if (1 != Cur_COM.receiveData(1, ByteArry_To_Write))
                    {
                        return ERR.READ_FAIL;
                    }
                    if (ByteArry_To_Write[0] != ACK)
                    {
                        return ERR.CMD_FAIL;
                    }

                    ByteArry_To_Write[0] = (byte)(pRQ.length - 1);
                    ByteArry_To_Write[1] = (byte)(~(pRQ.length-1));

	                cnt = 2;
                    if (cnt != Cur_COM.sendData(cnt, ByteArry_To_Write))
                    {
                        return ERR.SEND_FAIL;
                    }

                    if (1 != Cur_COM.receiveData(1, ByteArry_To_Write))
                    {
                        return ERR.READ_FAIL;
                    }
                    if (ByteArry_To_Write[0] != ACK)
                    {
                        STBLret = ERR.CMD_FAIL;
                        break;
                    }
                    // This read replaces the first length bytes of pRQ.data; the rest keep the
                    // caller's 0xFF fill.
                    if (Cur_COM.receiveData(pRQ.length, pRQ.data) != pRQ.length)
                    {
                        return ERR.READ_FAIL;
                    }
                }
                break;

            case CMD.GET_ID_CMD:
                {
                    // Starts from a copy of Target so that the command flags and version carry
                    // through to the write-back below.
                    targetCopy(Target, ref pRQ.target);

                    byte[] readCmd = new byte[1];
                    if (Cur_COM.receiveData(1, readCmd) != 1)
                        return ERR.READ_FAIL;

                    // The target sends N followed by N + 1 ID bytes, so N 1 gives a PIDLen of 2.
                    pRQ.target.PIDLen = (UInt16)(readCmd[0] + 1);

                    byte[] getID;
                    getID = new byte[pRQ.target.PIDLen];

                    if (Cur_COM.receiveData(pRQ.target.PIDLen, getID) != pRQ.target.PIDLen)
                        return ERR.READ_FAIL;


                    // PID is replaced by an array of exactly PIDLen bytes, and STBL_GET_ID reads
                    // the ID from this request descriptor.
                    pRQ.target.PID = new byte[pRQ.target.PIDLen];
                    for (int i = 0; i < pRQ.target.PIDLen; i++)
                    {
                        pRQ.target.PID[i] = getID[i];
                    }

                    if (Cur_COM.receiveData(1, getID) != 1)
                        return ERR.READ_FAIL;

                    if (getID[0] != ACK)
                        return ERR.CMD_FAIL;

                    targetCopy(pRQ.target, ref Target);
	                break;
                }
            }
		        // Cases that break out of the switch return STBLret, which stays SUCCESS unless a
		        // case set CMD_FAIL.
		        return STBLret ;
        }


        /// <summary>
        /// Copies every scalar field and the whole PID array from Tsource into Ttarget's existing
        /// PID array. It returns -1 and copies nothing when the two PID arrays differ in length.
        /// That check also guarantees the Array.Copy below fits.
        /// </summary>
        static int targetCopy(TARGET_DESCRIPTOR Tsource, ref TARGET_DESCRIPTOR Ttarget)
        {
            if (Tsource.PID.Length != Ttarget.PID.Length)
                return -1;

            Ttarget.Version = Tsource.Version;
            Ttarget.CmdCount = Tsource.CmdCount;
            Ttarget.ROPE = Tsource.ROPE;
            Ttarget.ROPD = Tsource.ROPD;
            Ttarget.GET_CMD = Tsource.GET_CMD;
            Ttarget.GET_VER_ROPS_CMD = Tsource.GET_VER_ROPS_CMD;
            Ttarget.GET_ID_CMD = Tsource.GET_ID_CMD;
            Ttarget.SET_SPEED_CMD = Tsource.SET_SPEED_CMD;
            Ttarget.READ_CMD = Tsource.READ_CMD;
            Ttarget.GO_CMD = Tsource.GO_CMD;
            Ttarget.WRITE_CMD = Tsource.WRITE_CMD;
            Ttarget.ERASE_CMD = Tsource.ERASE_CMD;
            Ttarget.ERASE_EXT_CMD = Tsource.ERASE_EXT_CMD;
            Ttarget.WRITE_PROTECT_CMD = Tsource.WRITE_PROTECT_CMD;
            Ttarget.WRITE_TEMP_UNPROTECT_CMD = Tsource.WRITE_TEMP_UNPROTECT_CMD;
            Ttarget.WRITE_PERM_UNPROTECT_CMD = Tsource.WRITE_PERM_UNPROTECT_CMD;
            Ttarget.READOUT_PERM_PROTECT_CMD = Tsource.READOUT_PERM_PROTECT_CMD;
            Ttarget.READOUT_TEMP_UNPROTECT_CMD = Tsource.READOUT_TEMP_UNPROTECT_CMD;
            Ttarget.READOUT_PERM_UNPROTECT_CMD = Tsource.READOUT_PERM_UNPROTECT_CMD;
            Ttarget.RXPASSWORD_CMD = Tsource.RXPASSWORD_CMD;
            Ttarget.WRITE_FAST_CMD = Tsource.WRITE_FAST_CMD;
            Ttarget.PIDLen = Tsource.PIDLen;       
            Array.Copy(Tsource.PID, Ttarget.PID, Tsource.PID.Length);

            return 0 ;
        }
        #endregion
    }
}
