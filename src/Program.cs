using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace PICFlash
{
   class Program
   {
      private const int ATRlen = 12;         // Length of the ATR

      private static byte[] _buffer;
      private static int _bufPtr;
      private static SerialPort _serialPort;

      // Main entry point
      static void Main(string[] args)
      {
         int addr, cmdPtr;
         string comPort;
         bool write = false, toConsole = false;
         string fileName = string.Empty;

         // -------------------------------------------------------------
         // Banner
         Console.WriteLine("Flash Programmer v"+Assembly.GetEntryAssembly().GetName().Version.ToString());
         Console.WriteLine("Copyright (c) 2021 Sam Sample");
         Console.WriteLine("=============================");
         Console.WriteLine(string.Empty);

         // -------------------------------------------------------------
         // Parse command line.
         if (args.Length != 5)
         {
            Console.WriteLine("ERR: Incorrect number of command line arguments");
            Console.WriteLine("Proper Usage:");
            Console.WriteLine("PICFlash.exe [COMx] [r/w] [addr] [length] [con/filename]");
            return;
         }
         if (args[0].Length < 4)
         {
            Console.WriteLine("ERR: Invalid COM port in argument 1.");
            return;
         }
         if (String.Compare(args[0].Substring(0, 3).ToLower(), "com", StringComparison.OrdinalIgnoreCase) != 0)
         {
            Console.WriteLine("ERR: Invalid COM port in argument 1.");
            return;
         }
         comPort = args[0];
         // Substring(0, 1) throws on an empty argument; only the first character is checked, so
         // "read" and "rx" both count as read.
         if ((String.Compare(args[1].Substring(0, 1).ToLower(), "r", StringComparison.OrdinalIgnoreCase) != 0) && (String.Compare(args[1].Substring(0, 1).ToLower(), "w", StringComparison.OrdinalIgnoreCase) != 0))
         {
            Console.WriteLine("ERR: Invalid command in argument 2.");
            return;
         }
         // Anything that is not "r" has already been limited to "w" by the check above.
         write = String.Compare(args[1].Substring(0, 1).ToLower(), "r", StringComparison.OrdinalIgnoreCase) != 0;
         // Convert.ToInt32 throws on text that is not hex, and values such as "FFFFFFFF" come back
         // negative, which the range check rejects.
         addr = Convert.ToInt32(args[2], 16);
         if ((addr < 0) || (addr > 0x1fffff))
         {
            Console.WriteLine("ERR: Address out of range in argument 3.");
            return;
         }
         cmdPtr = Convert.ToInt32(args[3], 16);
         if ((cmdPtr < 0) || (cmdPtr > 0x1fffff))
         {
            Console.WriteLine("ERR: Length out of range in argument 4.");
            return;
         }
         if (!write)
         {
            if (args[4].Length < 3)
            {
               Console.WriteLine("ERR: Invalid filename in argument 5.");
               return;
            }
            // Any name starting with "con" is taken as console output, for example "config.bin".
            if (String.Compare(args[4].Substring(0, 3).ToLower(), "con", StringComparison.OrdinalIgnoreCase) == 0)
            {
               toConsole = true;
            }
            else
            {
               fileName = args[4];
            }
         }
         else
         {
            if (!File.Exists(args[4]))
            {
               Console.WriteLine("ERR: Invalid filename in argument 5.");
               return;
            }
            fileName = args[4];
         }
         Console.WriteLine($"   COM port: {comPort}");
         Console.WriteLine("   Command:  "+(write?"Write":"Read"));
         Console.WriteLine($"   Address:  {addr:x6}");
         Console.WriteLine($"   Length:   {cmdPtr:x6}");
         Console.WriteLine($"   {(write?"Input:    ":"Output:   ")}{(toConsole?"Console":fileName)}");
         Console.WriteLine(string.Empty);

         // -------------------------------------------------------------
         // Open the serial port
         _serialPort = new SerialPort();
         _buffer = new byte[256];

         _serialPort.PortName = comPort;
         _serialPort.BaudRate = 115200;
         _serialPort.Parity = Parity.None;
         _serialPort.DataBits = 8;
         _serialPort.StopBits = StopBits.One;
         _serialPort.Handshake = Handshake.None;
         _serialPort.ReadTimeout = 500;
         _serialPort.WriteTimeout = 500;
         // The handler is attached before Open so that bytes arriving right after opening, such as
         // the ATR, are caught.
         _serialPort.DataReceived += new SerialDataReceivedEventHandler(Read);
         _bufPtr = 0;

         _serialPort.Open();

         // -------------------------------------------------------------
         // READ THE ATR
         Console.Write("< ");
         // Waits with no timeout; if the device never sends ATRlen bytes, this never returns.
         ReadBytesFromSerial(ATRlen);
         PrintBytesFromBuf(0, ATRlen, true);
         Console.WriteLine(string.Empty);

         // -------------------------------------------------------------
         // Read into a file
         if (!write)
         {
            // Replies go into the file named in argument 5, unless it is the console
            FileStream outFile = toConsole ? null : File.Create(fileName);
            cmdPtr += addr;  // Argument 4 is a length; the loop runs up to the end address
            // Setup the command buffer for the read
            for (int ptr = addr; ptr < cmdPtr; ptr += 256)
            {
               _bufPtr = 0;
               _buffer[_bufPtr++] = 0x05;
               _buffer[_bufPtr++] = 0x80;
               // The 24-bit address goes out high byte first; the range checks above keep it
               // within 24 bits.
               _buffer[_bufPtr++] = (byte)((ptr >> 16) & 0xff);
               _buffer[_bufPtr++] = (byte)((ptr >> 8) & 0xff);
               _buffer[_bufPtr++] = (byte)(ptr & 0xff);
               // A full chunk sends a size byte of 0 and a shorter tail sends the remainder, e.g.
               // address 0x100 with length 0x180 gives 0 at ptr 0x100, then 0x80 at ptr 0x200.
               if ((ptr + 256) <= cmdPtr)
                  _buffer[_bufPtr++] = 0;
               else
                  _buffer[_bufPtr++] = (byte)(cmdPtr - ptr);

               // Send the command along
               Console.Write("> ");
               PrintBytesFromBuf(0, _bufPtr, true);
               Console.WriteLine(string.Empty);
               // Only the first _bufPtr - 1 bytes go out, so the size byte built above is printed
               // but not transmitted.
               SendBytesToSerial((byte)(_bufPtr - 1));  // We don't want to send the last char, size of data request

               // Read the response.
               Console.Write("< ");
               // The device answers with the block; the bytes asked for are waited for and kept.
               int size = Math.Min(256, cmdPtr - ptr);
               ReadBytesFromSerial(size);
               PrintBytesFromBuf(0, size, true);
               outFile?.Write(_buffer, 0, size);
               Console.WriteLine(string.Empty);
            }
            outFile?.Close();
         }
         _serialPort.Close();
       }

      // -------------------------------------------------------------
      // Print all the bytes in the buffer from startPtr to length
      public static void PrintBytesFromBuf(int startPtr, int length, bool spaces)
      {
         // The loop stops at the index "length", not at startPtr + length, so it only matches the
         // comment when startPtr is 0.
         for (int ptr = startPtr; ptr < length; ptr++)
         {
            Console.Write($"{_buffer[ptr]:x2}");
            if (spaces) Console.Write(" ");
         }
      }

      // -------------------------------------------------------------
      // Send "length" number of bytes from the buffer to the serial port.
      // Blocking: returns when either 'length' number of bytes are sent or the timeout period expires
      public static void SendBytesToSerial(byte length)
      {
         _bufPtr = 0;  // the ptr is managed by the ISR
         // Blocks up to WriteTimeout (500 ms) and throws TimeoutException if the bytes cannot be
         // sent in time.
         _serialPort.Write(_buffer, 0, length);
      }

      // -------------------------------------------------------------
      // Wait until 'length' number of bytes show up in the buffer.
      // Blocking: returns when 'length' number of bytes are received on the serial port
      public static void ReadBytesFromSerial(int length)
      {
         // Counts from the last reset of _bufPtr: before Open for the ATR, in SendBytesToSerial
         // for a reply.
         while (_bufPtr < length) Thread.Sleep(1);
      }

      // -------------------------------------------------------------
      // Read in the available bytes from the serial port into the buffer.
      // Non-Blocking: will read at most the space left in the buffer
      public static void Read(object sender, SerialDataReceivedEventArgs e)
      {
         // Runs on the port's event thread, so writes into the shared buffer race with the main
         // thread's reads and resets; the count is capped at the space left from _bufPtr to the
         // end of the 256-byte buffer.
         var bytesRead = _serialPort.Read(_buffer, _bufPtr, 256 - _bufPtr);

         _bufPtr += bytesRead;
      }
   }
}
