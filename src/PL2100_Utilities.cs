/*
 * Converts Modbus frames between a MODBUS_FRAME object and wire bytes, in RTU form (binary with a
 * CRC-16) and ASCII form (hex characters with an LRC). It also fills a combo box with serial port
 * names from the registry, and loads or saves the tool's settings as XML. A frame's opMode picks
 * the layout in both directions: MASTER parses an address-and-quantity layout through GetPDUMaster
 * and emits a byte-count-and-data layout through PutPDUMaster, while SLAVE does the reverse
 * through PutPDUSlave and GetPDUSlave. The pack methods build the PDU and then append the check
 * value, and the unpack methods verify the check value before parsing any PDU field.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.IO;


namespace PL2100_Utilities
{
    public class ModbusProtocol
    {
        public enum MODBUS_OP_MODE
        {
            MASTER,
            SLAVE
        };
        public enum MODBUS_EXCEPTION
        {
            NO_ERROR,
            TIMEOUT,
            CHK_ERROR,
            FRAME_ERROR,
            UNKNOW_ERROR
        };
        /// <summary>
        /// Which buffer carries data depends on direction: PutPDUMaster copies from rawdata,
        /// PutPDUSlave appends snd_data for 0x0F/0x10, and GetPDUSlave fills ret_data.
        /// </summary>
        public class MODBUS_FRAME
        {
            public MODBUS_OP_MODE opMode;       // Master or Slave
            public int slaveID;                 // Slave ID
            public int function;
            public int exceptionCode;           // Error Code
            /// <summary>
            /// startAddress and quantity are written as big-endian byte pairs by PutPDUSlave, so
            /// only their low 16 bits reach the wire.
            /// </summary>
            public int startAddress;
            public int quantity;
            public int nBytes;                  // number of data bytes
            public int checkSum;                // LRC check sum
            public int crc16;                   // CRC-16
            public byte[] rawdata;              // raw data received from network
            public byte[] ret_data;             // return data
            public byte[] snd_data;             // send data
            public MODBUS_EXCEPTION err;        // Protocol Error

            public MODBUS_FRAME(MODBUS_OP_MODE mode)
            {
                opMode = mode;
                slaveID = 0;
                function = 0;
                startAddress = 0;
                quantity = 0;
                InitFrame();
            }

            public MODBUS_FRAME(MODBUS_OP_MODE mode, int slvID, int func, int start, int num)
            {
                opMode = mode;
                slaveID = slvID;
                function = func;
                startAddress = start;
                quantity = num;
                InitFrame();
            }
            /// <summary>
            /// For function 0x0F and 0x10, rdata goes to snd_data, which PutPDUSlave appends; for
            /// any other function it goes to rawdata, the source PutPDUMaster copies from.
            /// </summary>
            public MODBUS_FRAME(MODBUS_OP_MODE mode, int slvID, int func, int start, int num, byte[] rdata)
            {
                opMode = mode;
                slaveID = slvID;
                function = func;
                startAddress = start;
                quantity = num;
                InitFrame();

                if (func == 0x0f || func == 0x10)
                    snd_data = rdata;
                else
                    rawdata = rdata;
            }
            /// <summary>
            /// Resets only result and buffer fields; slaveID, function, startAddress and quantity
            /// keep whatever the constructor set.
            /// </summary>
            public void InitFrame()
            {
                exceptionCode = 0x00;
                nBytes = 0;
                checkSum = 0;
                crc16 = 0;
                rawdata = null;
                ret_data = null;
                snd_data = null;
                err = MODBUS_EXCEPTION.NO_ERROR;
            }
        };

        public class MODBUS_TCP_FRAME
        {
            public int transID;
            public int protocolID;
            public int length;
            public MODBUS_FRAME pdu;

            public MODBUS_TCP_FRAME()
            {
                pdu = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER);
                pdu.rawdata = null;
                // err starts as UNKNOW_ERROR rather than the NO_ERROR set by InitFrame, so an
                // untouched frame does not report success.
                pdu.err = MODBUS_EXCEPTION.UNKNOW_ERROR;
            }
        };

        // Private methods for Modbus Protocol Data Unit
        void GetPDUMaster(ref MODBUS_FRAME mframe, ref byte[] inBuff)
        {
            // Six bytes are needed for the ID, the function code and two 16-bit fields; rawdata
            // then keeps the whole input, including the check bytes both unpack methods leave at
            // its end.
            if (inBuff.Length < 6)
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return;
            }
            mframe.slaveID = inBuff[0x00];
            mframe.function = inBuff[0x01];
            // High byte first: bytes 0x00, 0x0A give 10.
            mframe.startAddress = (inBuff[0x02] * 256) + inBuff[0x03];
            mframe.quantity = (inBuff[0x04] * 256) + inBuff[0x05];
            mframe.rawdata = inBuff;
            mframe.err = MODBUS_EXCEPTION.NO_ERROR;
        }
        byte[] PutPDUMaster(MODBUS_FRAME mframe)
        {
            byte[] pBuff = null;

            // Codes above 0x80 produce the 3-byte exception layout; 0x80 itself takes the data
            // path.
            if (mframe.function > 0x80)
            {
                pBuff = new byte[3];
                pBuff[0x00] = (byte)mframe.slaveID;
                pBuff[0x01] = (byte)mframe.function;
                pBuff[0x02] = (byte)mframe.exceptionCode;
            }
            else
            {
                // nBytes is written as one byte, so it must be 0 to 255, and rawdata must hold at
                // least nBytes bytes.
                pBuff = new byte[3 + mframe.nBytes];
                int x = 0x00;
                pBuff[x++] = (byte)mframe.slaveID;
                pBuff[x++] = (byte)mframe.function;
                pBuff[x++] = (byte)mframe.nBytes;
                int z = x + mframe.nBytes;
                int k = 0x00;
                while (x < z)
                {
                    pBuff[x++] = mframe.rawdata[k];
                    k++;
                }

            }
            return pBuff;
        }

        void GetPDUSlave(ref MODBUS_FRAME mframe, ref byte[] inBuff)
        {
            if (inBuff.Length < 3)
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return;
            }
            mframe.slaveID = inBuff[0x00];
            mframe.function = inBuff[0x01];

            // Codes above 0x80 carry only an exception code; 0x80 itself falls to the last branch.
            if (mframe.function > 0x80)
            {
                mframe.exceptionCode = inBuff[0x02];
            }
            else if (mframe.function > 0x00 && mframe.function < 0x05)
            {
                // Functions 0x01 to 0x04 carry a byte count at offset 2 followed by that many data
                // bytes.
                mframe.nBytes = inBuff[0x02];
                // For example, a count of 4 in a 6-byte buffer needs 3 + 4 = 7 bytes, so it is a
                // frame error.
                if (0x03 + mframe.nBytes > inBuff.Length)
                {
                    mframe.nBytes = 0;
                    mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                    return;
                }
                // When ret_data is null, Array.Resize creates a new array of nBytes bytes.
                Array.Resize(ref mframe.ret_data, mframe.nBytes);
                // > 0.. 0x01 = DO Status. 0x02 = DI Status. 0x03 / 0x04 = Holding / Input Register.
                Array.ConstrainedCopy(inBuff, 0x03, mframe.ret_data, 0x00, mframe.nBytes);
            }
            else
            {
                // Any other function code yields no returned data here.
                mframe.nBytes = 0;
                mframe.ret_data = null;
            }
            mframe.rawdata = inBuff;
            mframe.err = MODBUS_EXCEPTION.NO_ERROR;
        }
        byte[] PutPDUSlave(MODBUS_FRAME mframe)
        {
            // The basic length of skeleton PDU is 6.
            byte[] pBuff = new byte[6];

            int x = 0x00;
            pBuff[x++] = (byte)mframe.slaveID;
            pBuff[x++] = (byte)mframe.function;
            // For example, startAddress 0x1234 is written as 0x12, 0x34.
            pBuff[x++] = (byte)(mframe.startAddress >> 8);
            pBuff[x++] = (byte)(mframe.startAddress & 0xff);
            pBuff[x++] = (byte)(mframe.quantity >> 8);
            pBuff[x++] = (byte)(mframe.quantity & 0xff);
            // The length of write multiple DO/AO is 7 + Send Length.
            if (mframe.function == 0x0f || mframe.function == 0x10)
            {
                // Seven is the six header bytes plus one count byte; snd_data must be non-null
                // here, and its length is cast to a byte, so lengths above 255 wrap.
                Array.Resize(ref pBuff, 7 + mframe.snd_data.Length);
                pBuff[x++] = (byte)(mframe.snd_data.Length);
                for (int i = 0; i < mframe.snd_data.Length; i++)
                    pBuff[x++] = mframe.snd_data[i];
            }
            return pBuff;
        }

        /// <summary>
        /// Folds one byte into a running Modbus CRC-16: the first three steps together amount to
        /// crc16 ^ x, then eight right shifts follow, each XORing in the reflected polynomial
        /// 0xA001 when the bit shifted out was 1.
        /// </summary>
        void crcCheck(ref int crc16,byte x)        
        {
            ushort z = (ushort)(crc16 ^ x);

            crc16 &= 0xFF00;
            crc16 |= z;
            z = 0;
            for (; z < 8; z++ )
            {
                if ((crc16 & 0x0001) == 1)
                {
                    crc16 >>= 1;
                    crc16 ^= 0xA001;
                }
                else
                    crc16 >>= 1;
            }
        }

        int crcPack(byte[] ptr, int number)
        {
            int n;
            // Starts from 0xFFFF; the bytes 01 03 00 00 00 01 give 0x0A84, which is sent as 84 0A.
            int crc16 = 0xFFFF;
            for (n = 0; n < number; n++)
            {
                crcCheck(ref crc16, ptr[n]);
            }
            return crc16;
        }

        // Modbus RTU(Little-Endian)
        public void unpackModbusRTU(ref MODBUS_FRAME mframe, Byte[] inBuff)
        {
            int x;
            int crc16;

            // Null or short input is a frame error, and a CRC mismatch a check error.
            if (inBuff == null || inBuff.Length < 2)
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return;
            }

            // x indexes the first of the two trailing CRC bytes, and the CRC covers everything
            // before it.
            x = inBuff.Length - 2;

            crc16 = crcPack(inBuff, x);

            // The CRC is stored low byte first, so 0x0A84 must appear as 0x84 then 0x0A.
            if (inBuff[x] != (crc16 & 0xff) || inBuff[x + 1] != (crc16 >> 8))
            {
                mframe.err = MODBUS_EXCEPTION.CHK_ERROR;
                return;
            }

            if (mframe.opMode == MODBUS_OP_MODE.MASTER)
            {
                GetPDUMaster(ref mframe, ref inBuff);
            }
            else
            {
                GetPDUSlave(ref mframe, ref inBuff);
            }
        }

        public byte[] packModbusRTU(MODBUS_FRAME mframe)
        {
            byte[] pBuff = null;

            if (mframe == null)
                return null;
            if (mframe.opMode == MODBUS_OP_MODE.MASTER)
            {
                pBuff = PutPDUMaster(mframe);
            }
            else
            {
                pBuff = PutPDUSlave(mframe);
            }

            // The CRC covers the whole PDU and is appended low byte first, matching the order
            // unpackModbusRTU checks.
            mframe.crc16 = crcPack(pBuff, pBuff.Length);
            Array.Resize(ref pBuff, pBuff.Length + 2);
            pBuff[pBuff.Length - 1] = (byte)(mframe.crc16 >> 8);
            pBuff[pBuff.Length - 2] = (byte)(mframe.crc16 & 0xff);

            return pBuff;
        }


        /// <summary>
        /// Maps 0 to 15 onto '0' to '9' and 'A' to 'F', for example 10 + 55 = 65, which is 'A';
        /// only uppercase letters are produced.
        /// </summary>
        byte _HEX_ASCII(int hex)
        {
            // hex = 4 bit
            if (hex > 9) return (byte)(hex + 55);
            else return (byte)(hex + 48);
        }

        /// <summary>
        /// Codes above 64 are treated as letters, so 'B' (66) gives 11; lowercase letters give
        /// values above 15.
        /// </summary>
        int _ASCII_HEX(byte ascii)
        {
            if (ascii > 64) return (ascii - 55);
            else return (ascii - 48);
        }

        // Modbus ASCII
        public void unpackModbusASCII(ref MODBUS_FRAME mframe, byte[] inBuff)
        {
            int n;
            int cs = 0;
            
            mframe.err = MODBUS_EXCEPTION.NO_ERROR;

            // The shortest accepted frame is ':' plus 8 hex characters plus CR LF, which is 11
            // characters, or 4 decoded bytes.
            if (inBuff == null || inBuff.Length < 11 || inBuff.Length > 1024)
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return;
            }

            // n points at the CR.
            n = inBuff.Length - 2;

            if (inBuff[0] != 0x3A )
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return;
            }
            if (inBuff[n] != 0x0D )
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return;
            }
            if (inBuff[n + 1] != 0x0A )
            {
                mframe.err = MODBUS_EXCEPTION.FRAME_ERROR;
                return;
            }
            // With ':' and 2k hex characters, CR sits at 2k + 1, and halving with integer division
            // gives k decoded bytes.
            n /= 2;
            ushort i = 0;
            ushort j = 1;

            for (; i < n; i++)
            {
                // Decoding is done in place over the caller's array from index 0; the write index
                // i stays behind the read index j, so no unread character is overwritten.
                inBuff[i] = (byte)(_ASCII_HEX(inBuff[j++]) << 4); 
                inBuff[i] |=(byte)_ASCII_HEX(inBuff[j++]);
                cs += inBuff[i];
            }
            // The LRC byte is included in the sum, so a valid frame sums to 0 modulo 256: 01 03 00
            // 00 00 01 sums to 5, and adding the LRC 0xFB gives 0x100.
            if((cs & 0x0ff) != 0)
            {
                mframe.err = MODBUS_EXCEPTION.CHK_ERROR;
                return;
            }
            // The resized copy, ending with the LRC byte, is what gets parsed; the caller's array
            // holds the decoded bytes at its front but keeps its original length.
            Array.Resize(ref inBuff, n);

            if (mframe.opMode == MODBUS_OP_MODE.MASTER)
            {
                GetPDUMaster(ref mframe, ref inBuff);
            }
            else
            {
                GetPDUSlave(ref mframe, ref inBuff);
            }
        }

        public byte[] packModbusASCII(MODBUS_FRAME mframe)
        {
            int n;
            int i;
            byte[] pBuff = null;

            if (mframe == null)
                return null;

            if (mframe.opMode == MODBUS_OP_MODE.MASTER)
            {
                pBuff = PutPDUMaster(mframe);
            }
            else
            {
                pBuff = PutPDUSlave(mframe);
            }
            // One ':' plus two characters per PDU byte, two LRC characters, and CR LF.
            byte[] nBuff = new byte[1 + pBuff.Length * 2 + 2 + 2];
            n = 0;
            mframe.checkSum = 0x00;
            nBuff[n++] = 0x3A; // :
            for (i = 0; i < pBuff.Length; i++)
            {
                nBuff[n++] = _HEX_ASCII(pBuff[i] >> 4);
                nBuff[n++] = _HEX_ASCII(pBuff[i] & 0x0F);
                mframe.checkSum += pBuff[i];
            }
            // Two's complement of the byte sum, kept to 8 bits: a sum of 5 gives 0xFB.
            mframe.checkSum = ~mframe.checkSum + 0x01;
            mframe.checkSum &= 0x0ff;

            nBuff[n++] = _HEX_ASCII(mframe.checkSum >> 4);
            nBuff[n++] = _HEX_ASCII(mframe.checkSum & 0x0F);
            nBuff[n++] = 0x0D;
            nBuff[n++] = 0x0A;

            // The data buffers are cleared after packing, so they must be set again before the
            // same frame is packed again.
            mframe.snd_data = null;
            mframe.ret_data = null;
            mframe.rawdata = null;

            return nBuff;
        }

    }
}


namespace PL2100_Utilities
{
    class SearchPort
    {
        /// <summary>
        /// Adds the data string of each value under the SERIALCOMM registry key to the combo items
        /// and returns "OK", or returns the message of a caught SystemException; items added before
        /// a failure stay in the list.
        /// </summary>
        public static string ListActSerPort(ComboBox.ObjectCollection cmbItems)
        {
            // Registry key for serialport
            // \HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\SERIALCOMM

            try
            {
                // The key is closed when the try block is left, on success or failure.
                using Microsoft.Win32.RegistryKey rkCom = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");

                // If the key is absent, OpenSubKey returns null and this access throws, so that
                // message is returned.
                int n = rkCom.ValueCount;
                string[] vName = rkCom.GetValueNames();
                for (int i = 0; i < n; i++)
                {
                    string sVal = (string)rkCom.GetValue(vName[i]);
                    cmbItems.Add(sVal);
                }
                return "OK";
            }
            catch (SystemException se)
            {
                return se.Message;
            }
        }
    }
}

namespace PL2100_Utilities
{
    public class SERIALSET
    {
        public string port;
        public string baud;
        public int timeout;
        public int scantmo;
        public SERIALSET()
        {
            port = "";
            // XmlSerializer creates these objects through their constructors, so these defaults
            // remain for any element the XML file leaves out.
            baud = "57600";
            timeout = 3000;
            scantmo = 100;
        }
    }
    public class LANSET
    {
        public int locPort;
        public int remPort;
        public int timeout;
        public LANSET()
        {
            locPort = 0;
            remPort = 8888;
            timeout = 1000;
        }
    }
    public class COMMON
    {
        public string helpfile1;
        public string helpfile2;
        public int comMode;
        public int testMode;
        /// <summary>
        /// testMode is not set here, so it starts at 0.
        /// </summary>
        public COMMON()
        {
            helpfile1 = "help/PL2100 Utility.pdf";
            helpfile2 = "help/PL2200 Utility.pdf";
            comMode = 0;
        }
    }
    /// <summary>
    /// The root type for XML; its element names follow the field names Serial, Common and Lan.
    /// </summary>
    public class Config
    {
        public SERIALSET Serial = new SERIALSET();
        public COMMON Common = new COMMON();
        public LANSET Lan = new LANSET();
    }
    class XMLFilesMan
    {
        public Config conf = new Config();
        public XMLFilesMan()
        {
        }

        /// <summary>
        /// conf is replaced only when deserialization succeeds; on any caught error the previous
        /// conf stays and the exception message is returned.
        /// </summary>
        public string OpenXMLFile(string fname)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Config));
                // The file is closed when the try block is left, also when deserialization throws.
                using StreamReader reader = new StreamReader(fname);

                XmlReaderSettings settings = new XmlReaderSettings();
                // A document containing a DTD throws instead of being processed, and no resolver
                // fetches external resources.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                XmlReader xmlReader = XmlReader.Create(reader, settings);

                conf = (Config)serializer.Deserialize(xmlReader);
                reader.Close();
                return "OK";
            }
            catch (SystemException e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Writes the current conf and returns "OK", or the message of a caught SystemException.
        /// </summary>
        public string SaveXMLFile(string fname)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Config));
                // StreamWriter creates the file or overwrites it, and is closed when the try block
                // is left, also when serialization throws.
                using StreamWriter writer = new StreamWriter(fname);
                serializer.Serialize(writer, conf);
                writer.Close();
                return "OK";
            }
            catch (SystemException e)
            {
                return e.Message;
            }
        }
    }
}
