/*
 * Writes the ESC and 'p' characters to every serial port in turn, opening and closing each one;
 * the first exception ends the loop silently, so later ports get nothing.
 */
using System;
using System.IO.Ports;

namespace DalvoNo.Core.Utils;

public class CaisseHelper
{
    public static void OuvrirTiroirCaisse()
    {
        try
        {
            foreach (string portName in SerialPort.GetPortNames())
            {
                SerialPort serialPort = new SerialPort(portName);
                serialPort.Open();

                serialPort.Write(Convert.ToChar(27).ToString() + Convert.ToChar(112));

                serialPort.Close();
            }
        }
        catch (Exception ex)
        {

        }

    }
}
