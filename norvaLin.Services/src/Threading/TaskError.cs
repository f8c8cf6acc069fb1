/*
 * Builds serializable task error records whose numeric codes come from a name-to-hex table that
 * the static constructor loads once from the ErrorCodes resource. The named constructor maps the
 * name to a code, adds a fixed prefix and appends the hex code to the message. Both constructors
 * stamp the local time to the minute and capture the current stack trace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;


namespace norvaLin.Services.Threading
{
  [Serializable()]
  public class TaskError : ITaskError
  {
    const Int32 ErrorCodePrefix = 0x00300000;//MSB 0х003FFFFF is reserved for task errors, see ErrorCodes.txt

    private string m_TimeStamp;
    public string TimeStamp
    {
      get { return m_TimeStamp; }
      set { m_TimeStamp = value; }
    }

    private string m_Source;
    public string Source
    {
      get { return m_Source; }
      set { m_Source = value; }
    }

    private string m_Name;
    public string Name
    {
      get { return m_Name; }
      set { m_Name = value; }
    }

    private string m_Message;
    public string Message
    {
      get { return m_Message; }
      set { m_Message = value; }
    }

    private string m_StackTrace;
    public string StackTrace
    {
      get { return m_StackTrace; }
      set { m_StackTrace = value; }
    }

    private Int32 m_ErrorCode;
    public Int32 ErrorCode
    {
      get { return m_ErrorCode; }
      set { m_ErrorCode = value; }
    }

    public TaskError()
    {
      m_Name = String.Empty;
      m_Message = String.Empty;
      m_Source = String.Empty;
      // Twelve digits, year through minute, so errors raised within the same minute share a stamp.
      m_TimeStamp = DateTime.Now.ToString("yyyyMMddHHmm");
      m_StackTrace = Environment.StackTrace;
      // Used as the final code as is: no prefix is added and no code is appended to the message.
      m_ErrorCode = 0x0031FFFF;
    }

    public TaskError(string errorName, string message, string source)
    {
      m_Name = errorName;
      m_Message = message;
      m_Source = source;
      m_TimeStamp = DateTime.Now.ToString("yyyyMMddHHmm");
      m_StackTrace = Environment.StackTrace;

      // TryGetValue throws on a null key, so a null name takes the fallback 0x0000FFFF just like
      // an unknown one.
      if (errorName == null || !m_DictErrorCodes.TryGetValue(errorName, out m_ErrorCode))
      {
        m_ErrorCode = 0x0000FFFF;
      }
      // Example: a table value 0x5 becomes 0x00300005 and the message ends with " 0x00300005"; an
      // unknown name yields 0x0030FFFF.
      m_ErrorCode += ErrorCodePrefix;

      m_Message += " 0x" + m_ErrorCode.ToString("X8");
    }

    /// <summary>
    /// Загрузка кодов ошибок
    /// </summary>
    static TaskError()
    { 
        m_DictErrorCodes = new Dictionary<string, int>();
        using (StringReader reader = new StringReader(norvaLin.Services.Threading.Properties.Resources.ErrorCodes))
        {
            string line;
            while ((line = reader.ReadLine()) != null) //Read in all lines, line by line
            {
                if (!String.IsNullOrEmpty(line))
                {
                    // Tokens split on any whitespace: name first, hex code second; a repeated name
                    // keeps the last value read.
                    string[] lineSplit = line.Split(); //space-delimited default

                    try
                    {
                        m_DictErrorCodes[lineSplit[0]] = Int32.Parse(lineSplit[1], System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception)
                    {
                        // A malformed line, one missing a second token or with invalid hex, is
                        // skipped after the assertion.
                        Debug.Assert(false);
                    }

                }
            }
        }
    }

    private static Dictionary<string, Int32> m_DictErrorCodes;
  }
}
