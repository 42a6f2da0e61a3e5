/*
 * Runs a console demonstration. It opens the XML settings file named by the first argument, puts
 * the first serial port found on the machine into those settings, and saves them back over the
 * same file. It then makes one Modbus RTU round trip and one Modbus ASCII round trip, packing and
 * unpacking frames in memory with one ModbusProtocol object and printing each frame and the fields
 * read back from it.
 */
using System;
using System.Text;
using System.Windows.Forms;
using static PL2100_Utilities.ModbusProtocol;

namespace PL2100_Utilities.Example
{
    class Program
    {
        /// <summary>
        /// Matches the unpack methods, which fill a frame passed by ref instead of returning one.
        /// </summary>
        delegate void Unpack(ref MODBUS_FRAME mframe, byte[] inBuff);

        static void Main(string[] args)
        {
            XMLFilesMan files = new XMLFilesMan();
            // args[0] must be given; the same path is read here and overwritten by the save below.
            Console.WriteLine("open " + args[0] + ": " + files.OpenXMLFile(args[0]));
            Console.WriteLine("serial port: " + files.conf.Serial.port + ", baud: " + files.conf.Serial.baud);

            // The combo box only serves as an item collection that ListActSerPort fills with port
            // names.
            ComboBox comboBox = new ComboBox();
            Console.WriteLine("list serial ports: " + SearchPort.ListActSerPort(comboBox.Items));
            foreach (object port in comboBox.Items)
                Console.WriteLine("  " + port);
            // With no port found, the port read from the file is kept and saved unchanged.
            if (comboBox.Items.Count > 0)
                files.conf.Serial.port = (string)comboBox.Items[0];
            Console.WriteLine("save " + args[0] + ": " + files.SaveXMLFile(args[0]));

            ModbusProtocol modbus = new ModbusProtocol();
            Exchange("RTU", modbus.packModbusRTU, modbus.unpackModbusRTU, false);
            Exchange("ASCII", modbus.packModbusASCII, modbus.unpackModbusASCII, true);
        }

        // One read-holding-registers exchange: request, request read, reply, reply read.
        static void Exchange(string name, Func<MODBUS_FRAME, byte[]> pack, Unpack unpack, bool ascii)
        {
            byte[] request = pack(new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE, 0x01, 0x03, 0x0000, 0x0002));
            Console.WriteLine(name + " request: " + Show(request, ascii));
            MODBUS_FRAME asked = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER);
            unpack(ref asked, request);
            Console.WriteLine(name + " request read: " + asked.err + ", slave " + asked.slaveID + ", function " + asked.function
                + ", start " + asked.startAddress + ", quantity " + asked.quantity);

            // The reply reuses the fields read back from the request; four data bytes answer the
            // two registers requested.
            MODBUS_FRAME answer = new MODBUS_FRAME(MODBUS_OP_MODE.MASTER, asked.slaveID, asked.function, asked.startAddress, asked.quantity,
                new byte[] { 0x00, 0x0A, 0x01, 0x02 });
            answer.nBytes = 4;
            byte[] reply = pack(answer);
            Console.WriteLine(name + " reply: " + Show(reply, ascii));
            MODBUS_FRAME read = new MODBUS_FRAME(MODBUS_OP_MODE.SLAVE);
            unpack(ref read, reply);
            // ret_data is null when a frame carries no data or fails its check, and
            // BitConverter.ToString throws on null, hence the empty array.
            Console.WriteLine(name + " reply read: " + read.err + ", slave " + read.slaveID + ", function " + read.function
                + ", data " + BitConverter.ToString(read.ret_data ?? new byte[0]).Replace('-', ' '));
        }

        // RTU frames in hex bytes; ASCII frames are hex text already, shown without CR LF.
        static string Show(byte[] frame, bool ascii)
        {
            return ascii ? Encoding.ASCII.GetString(frame).TrimEnd() : BitConverter.ToString(frame).Replace('-', ' ');
        }
    }
}
