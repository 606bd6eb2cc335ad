/*
 * Static helpers for hex conversion and for a settings.cfg INI file. The ByteArrayToString
 * overloads write two uppercase hex digits per byte, and StringToByteArray reverses that; the card
 * readers pass their data through these. The config pair wraps the Win32 profile-string calls.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;

 
  public class Utils
  {
      #region Config

              /// <summary>
              /// For example, {0x0A, 0xFF} gives "0AFF", and an empty array gives "".
              /// </summary>
              public static string ByteArrayToString(byte[] ba)
              {
                  StringBuilder hex = new StringBuilder(ba.Length * 2);
                  foreach (byte b in ba)
                      hex.AppendFormat("{0:X2}", b);
                  return hex.ToString();
              }
              /// <summary>
              /// Converts only the first cnt bytes. A cnt above ba.Length throws
              /// IndexOutOfRangeException.
              /// </summary>
              public static string ByteArrayToString(byte[] ba,int cnt)
              {
                  StringBuilder hex = new StringBuilder(ba.Length * 2);
                  for (int i = 0; i < cnt; i++)
                      hex.AppendFormat("{0:X2}", ba[i]);
                  return hex.ToString();
              }

              /// <summary>
              /// Converts cnt bytes starting at idx. For example, idx 1 and cnt 2 on {0x0A, 0xFF,
              /// 0x10} give "FF10".
              /// </summary>
              public static string ByteArrayToString(byte[] ba,int idx, int cnt)
              {
                  StringBuilder hex = new StringBuilder(ba.Length * 2);
                  for (int i = 0; i < cnt; i++)
                      hex.AppendFormat("{0:X2}", ba[idx+i] );
                  return hex.ToString();
              }

              /// <summary>
              /// Expects an even number of hex digits. An odd count makes the last Substring throw,
              /// and a non-hex pair throws FormatException.
              /// </summary>
              public static byte[] StringToByteArray(String hex)
              {
                  int NumberChars = hex.Length;
                  byte[] bytes = new byte[NumberChars / 2];
                  for (int i = 0; i < NumberChars; i += 2)
                      bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                  return bytes;
              }
              [DllImport("kernel32.dll")]
              private static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath);
              [DllImport("kernel32.dll")]
              private static extern int WritePrivateProfileStringA(String section, String key, String value, String filePath);


              /// <summary>
              /// The path is relative to the current working directory. A missing key returns the
              /// "" default, and values are capped by the 255-character buffer.
              /// </summary>
              public static string GetConfigValue(string section, string key)
              {
                  StringBuilder temp = new StringBuilder(255);
                  GetPrivateProfileString(section, key, "", temp, 255, ".\\settings.cfg");
                  return temp.ToString();
              }

              public static string SetConfigValue(string section, string key, string value)
              {
                  StringBuilder temp = new StringBuilder(255);
                  WritePrivateProfileStringA(section, key, value, ".\\settings.cfg");
                  return temp.ToString();
              }



      #endregion

  }
