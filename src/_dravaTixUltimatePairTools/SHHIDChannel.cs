/*
 * Drives a HID device through a native library: the two Generate_CustomDataCmd methods pack a
 * 16-byte command header into a fixed-size report, write it, read a reply and retry up to five
 * times until the reply matches. A second part keeps two 16-entry key tables. init must run before
 * haskey or getdevid, because it fills the first entries of those tables through the m_pBootKey
 * and m_pAppKey aliases. getdevid derives three words from six device-id bytes by XOR of table
 * entries picked by each byte's low nibble, and haskey checks three given words against that same
 * derivation.
 */
using System;

using System.Runtime.InteropServices;
using System.Threading;

namespace _dravaTixUltimatePairTools
{
    class SHHIDChannel
    {
        /// <summary>
        /// Pack=1 keeps the fields back to back in declaration order, so StructToBytes yields cmd
        /// at 0, cmd_params at 2, len at 4, crc at 6, total_len at 8 and offset at 12.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct cumstom_header_t   // size = 16
        {
            public UInt16 cmd;
            public UInt16 cmd_params;

            public UInt16 len;
            public UInt16 crc;
            public UInt32 total_len;
            public UInt32 offset;
        };

        [DllImport("galriZaTools.dll", EntryPoint = "ReadHidAdvance")]
        private static extern UInt32 readHidAdvance(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] data,
            UInt32 ucTxLength);

        [DllImport("galriZaTools.dll", EntryPoint = "WriteHidAdvance")]
        private static extern UInt32 WriteHidAdvance_DLL(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] data,
            UInt32 ucTxLength);

        [DllImport("galriZaTools.dll", EntryPoint = "crc16")]
        public static extern int crc16(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] data,
            int ucTxLength);

        [DllImport("galriZaTools.dll", EntryPoint = "WriteHidData")]
        private static extern UInt32 WriteHidData(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 64)] byte[] data,
            UInt32 ucTxLength);
        [DllImport("galriZaTools.dll", EntryPoint = "WriteHid")] 
        private static extern UInt32 WriteHid(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 65)]byte[] data, 
            UInt32 ucTxLength);
        [DllImport("galriZaTools.dll", EntryPoint = "ReadHid")]
        private static extern UInt32 ReadHid(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 65)]byte[] data, 
            UInt32 ucTxLength);
        /// <summary>
        /// Both send methods treat 1 from a write call and 0 from this read call as success.
        /// </summary>
        [DllImport("galriZaTools.dll", EntryPoint = "ReadHidData")] 
        private static extern UInt32 ReadHidData(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 64)]byte[] data,
            UInt32 ucTxLength);

     

        /// <summary>
        /// Sends one 65-byte command report and, on a matching reply, copies the reply payload into
        /// src_req when it is not null. It returns true on the first matching reply and false after
        /// five attempts without one.
        /// </summary>
        public static bool Generate_CustomDataCmd(UInt16 cmd, UInt16 cmd_params, UInt16 len, UInt32 total_len, UInt32 offset, byte pid, Byte[] src_req)
        {
            cumstom_header_t pcmd = new cumstom_header_t();
            Byte[] src = new byte[65];
            pcmd.cmd = cmd;
            pcmd.cmd_params = cmd_params;

            pcmd.len = len;	//fill src only
            pcmd.offset = offset;   //fill src only
            pcmd.total_len = total_len;  //fill src only

            // Byte 0 is 0 and byte 1 is 5, and the header fills bytes 2 through 17; the crc field
            // is not set here and stays 0.
            src[0] = 0;
            src[1] = 5;
            byte[] ppcmd = SHBuffer.StructToBytes(pcmd);
            SHBuffer.memcpy(src, 2, ppcmd, 0, ppcmd.Length);

            // A pid of 0 leaves bytes 18 and 19 zero; otherwise they sit just past the header.
            if (pid != 0)
            {
                src[19] = 0x20;
                src[18] = pid; 
            }

            // The same report is resent on each pass with no delay between attempts.
            for (int i = 0; i < 5; i++ ) {
                byte[] psrc_req = new byte[65];
                UInt32 rtn = WriteHidAdvance_DLL(src, 65);
                if (rtn == 1)
                {
                    rtn = ReadHidData(psrc_req, 65);
                    if ( rtn == 0 ) {
                        // The reply header starts at byte 3, and a reply counts only when its cmd
                        // is 0 and its cmd_params echoes the command sent.
                        cumstom_header_t psrc_header = SHBuffer.copy<cumstom_header_t>(psrc_req, 3);
                        if (psrc_header.cmd == 0 && psrc_header.cmd_params == cmd)
                        {
                            if ( src_req != null ) {
                                // Payload starts at 3 + 16 = 19. The length from the reply header
                                // is clamped to what the buffer holds and to src_req: a len of 100
                                // becomes 65 - 19 = 46, then 8 if src_req has 8 bytes.
                                int data_offset = SHBuffer.getLength<cumstom_header_t>() + 3;
                                int data_len = psrc_header.len;
                                if (data_len > psrc_req.Length - data_offset)
                                {
                                    data_len = psrc_req.Length - data_offset;
                                }
                                if (data_len > src_req.Length)
                                {
                                    data_len = src_req.Length;
                                }
                                if (data_len > 0)
                                {
                                    SHBuffer.memcpy(src_req, 0, psrc_req, data_offset, data_len);
                                }
                            }
                            // Success is reported even when src_req is null or nothing was copied.
                            return true;
                        }
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Returns 0x80000002, which is -2147483646 as an int; the OR with 0x00 leaves the value
        /// unchanged.
        /// </summary>
        public static int get_cy_device_id()
        {
            int cy_device_id = 0;
            cy_device_id |= 0x02;
            cy_device_id |= 0x00;
            cy_device_id |= 0x00;
            // unchecked is required because 0x80000000 does not fit in a signed int.
            cy_device_id |= unchecked((int)0x80000000);

            return cy_device_id;
        }

        /// <summary>
        /// The first four entries are overwritten by init; the remaining entries keep their
        /// initializer values and are still used by haskey and getdevid.
        /// </summary>
        public static uint[] boot_key_index = new uint[16] {
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
        };

        public static uint[] app_key_index = new uint[16] {
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000,
	        0x00000000
        };

        /// <summary>
        /// After init these refer to the same arrays as boot_key_index and app_key_index, so writes
        /// through them change those public tables.
        /// </summary>
        private static uint[] m_pBootKey;
	    private static uint[] m_pAppKey;
        private static uint get_boot_key_0()
        {
            return 3559411179u;
        }
        private static uint get_boot_key_1()
        {
            return 4048201324u;
        }
        private static uint get_boot_key_2()
        {
            return 2351264212u;
        }
        private static uint get_boot_key_3()
        {
            return 2405949385u;
        }
        private static uint get_boot_key_4()
        {
            return 3076224851u;
        }
        private static uint get_boot_key_5()
        {
            return 529529436u;
        }
        private static uint get_boot_key_6()
        {
            return 3220754243u;
        }
        private static uint get_boot_key_7()
        {
            return 3297993063u;
        }

        /// <summary>
        /// Fills boot_key_index[0..3] and app_key_index[4..7] through the aliases; calling it
        /// before init assigns them would throw NullReferenceException.
        /// </summary>
        private static void Get_key_data()
        {
            m_pBootKey[0] = SHHIDChannel.get_boot_key_0();
            m_pBootKey[1] = SHHIDChannel.get_boot_key_1();
            m_pBootKey[2] = SHHIDChannel.get_boot_key_2();
            m_pBootKey[3] = SHHIDChannel.get_boot_key_3();
            m_pAppKey[4] = SHHIDChannel.get_boot_key_4();
            m_pAppKey[5] = SHHIDChannel.get_boot_key_5();
            m_pAppKey[6] = SHHIDChannel.get_boot_key_6();
            m_pAppKey[7] = SHHIDChannel.get_boot_key_7();
        }

        public static void init()
        {
	        // The assignment and the swap below leave m_pBootKey on boot_key_index and m_pAppKey
	        // on app_key_index.
	        m_pBootKey = SHHIDChannel.app_key_index;
	        m_pAppKey = SHHIDChannel.boot_key_index;

            uint[]  temp = m_pBootKey;
	        m_pBootKey = m_pAppKey;
	        m_pAppKey = temp;

	        Get_key_data();
        }

        /// <summary>
        /// Returns 1 only when all three words equal the values getdevid would produce for the same
        /// id, otherwise 0. Cy_Device_Serial needs at least 6 bytes and Boot_Serial at least 3.
        /// </summary>
        public static int haskey(byte[] Cy_Device_Serial, uint[] Boot_Serial)
        {
            int ret = 1;

            // Masking with 0x0F keeps every index in 0..15, so a byte of 0x3A selects entry 10.
            // All three checks run, so there is no early exit.
            if (((boot_key_index[Cy_Device_Serial[0] & 0x0F] ^ boot_key_index[Cy_Device_Serial[3] & 0x0F]) == Boot_Serial[0]) == false)
            {
                ret = 0;
            }

            if (((boot_key_index[Cy_Device_Serial[1] & 0x0F] ^ boot_key_index[Cy_Device_Serial[4] & 0x0F]) == Boot_Serial[1]) == false)
            {
                ret = 0;
            }

            if (((boot_key_index[Cy_Device_Serial[2] & 0x0F] ^ boot_key_index[Cy_Device_Serial[5] & 0x0F]) == Boot_Serial[2]) == false)
            {
                ret = 0;
            }
	        return ret;
        }

        /// <summary>
        /// Word i is the XOR of the table entries for the low nibbles of bytes i and i + 3. For
        /// byte 0 = 0x12 and byte 3 = 0x45, boot_Serial[0] = boot_key_index[2] ^ boot_key_index[5].
        /// </summary>
        public static void getdevid(uint[] boot_Serial, byte[] cy_dev_id)
        {
	        boot_Serial[0] = SHHIDChannel.boot_key_index[cy_dev_id[0] & 0x0F] ^ SHHIDChannel.boot_key_index[cy_dev_id[3] & 0x0F];
	        boot_Serial[1] = SHHIDChannel.boot_key_index[cy_dev_id[1] & 0x0F] ^ SHHIDChannel.boot_key_index[cy_dev_id[4] & 0x0F];
	        boot_Serial[2] = SHHIDChannel.boot_key_index[cy_dev_id[2] & 0x0F] ^ SHHIDChannel.boot_key_index[cy_dev_id[5] & 0x0F];
        }

        /// <summary>
        /// Sends a 64-byte data report carrying a header and up to 45 payload bytes, and returns
        /// true once a reply has 0x05 in byte 2, trying at most five times.
        /// </summary>
        public static bool Generate_CustomDataCmd1(UInt16 cmd, UInt16 cmd_params, UInt16 len, UInt16 crc, UInt32 total_len, UInt32 offset, Byte[] src, Byte[] src_req, int time)
        {
            cumstom_header_t pcmd = new cumstom_header_t();
            Byte[] dst = new byte[64];
            pcmd.cmd = cmd;
            pcmd.cmd_params = cmd_params;

            pcmd.len = len;	//fill src only
            pcmd.crc = crc;
            pcmd.offset = offset;   //fill src only
            pcmd.total_len = total_len;  //fill src only

            // The header follows these three prefix bytes at offset 3, unlike the 65-byte report
            // above, where it starts at 2.
            dst[0] = 0x81;
            dst[1] = 0x29;
            dst[2] = 0x06;
            byte[] ppcmd = SHBuffer.StructToBytes(pcmd);
            SHBuffer.memcpy(dst, 3, ppcmd, 0, ppcmd.Length);

            // A longer src is truncated to 45 bytes; a shorter one leaves the rest of the report
            // zero.
            if ( src != null ) {
                // 64 - 3 - 16 = 45 payload bytes fit, from offset 19 through 63.
                int copy_len = (dst.Length - 3 - ppcmd.Length);
                int minLen = src.Length;
                if (minLen > copy_len)
                {
                    minLen = copy_len;
                }

                SHBuffer.memcpy(dst, SHBuffer.getLength<cumstom_header_t>() + 3, src, 0, minLen);
            }


            for (int i = 0; i < 5; i++ ) {
                byte[] psrc_req = new byte[64];
                UInt32 rtn = WriteHidData(dst, 64);
                // The pause follows every write, even a failed one, so five failed attempts take
                // at least 5 * time milliseconds.
                Thread.Sleep(time);
                if ( rtn == 1 ) {
                    rtn = ReadHidData(psrc_req, 64);
                    if ( rtn == 0 ) {
                        if(psrc_req[2] == 0x05)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
