/*
 * Supporting types for the profiler view: a per-procedure record of timing data with a copy
 * method, a comparer that orders grid rows by the number shown in one column, and an exception
 * type for parse errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.Services.Systems;
using RobotStudio.UI.Controller;
using DataGridView = System.Windows.Forms.DataGridView;

namespace RobotStudio.UI.Rapid.Controls
{
  class ProcItem
  {
    public string Proc;
    public string Task;
    public string Text;
    public string Ready;
    public double Time1;
    public double Time2;
    public double Percent;
    public double TotalTime;
    public double SubTime;

    /// <summary>
    /// Copies field by field; every field is a string or a double, so the copy shares nothing
    /// mutable with the original.
    /// </summary>
    public ProcItem Clone()
    {
      return new ProcItem
      {
        Proc = Proc,
        Task = Task,
        Text = Text,
        Ready = Ready,
        Time1 = Time1,
        Time2 = Time2,
        Percent = Percent,
        TotalTime = TotalTime,
        SubTime = SubTime,
      };
    }
  }

  class RowComparer : IComparer
  {
    int _Column;

    public RowComparer(int column)
    {
      _Column = column;
    }

    /// <summary>
    /// Sorts in descending order, so a larger number comes first; for example, a row showing 12.5
    /// is placed before one showing 3.
    /// </summary>
    public int Compare(object x, object y)
    {
      DataGridViewRow DataGridViewRow1 = (DataGridViewRow)x;
      DataGridViewRow DataGridViewRow2 = (DataGridViewRow)y;

      // Cell values are cast to string, so a cell holding another type throws
      // InvalidCastException.
      string sTime1 = (string) DataGridViewRow1.Cells[_Column].Value;
      string sTime2 = (string) DataGridViewRow2.Cells[_Column].Value;
      // Keeps the text between the first '[' and the next ']'; for example, "[12.5 ms]" becomes
      // "12.5 ms".
      if (sTime1.Contains('['))
        sTime1 = sTime1.Split("[]".ToCharArray())[1];
      if (sTime2.Contains('['))
        sTime2 = sTime2.Split("[]".ToCharArray())[1];
      // Splits on the characters 'm' and 's' rather than the string "ms" and keeps what comes
      // before the first of them; "12.5 ms" gives "12.5".
      if (sTime1.Contains("ms"))
        sTime1 = sTime1.Split("ms".ToCharArray())[0].Trim();
      if (sTime2.Contains("ms"))
        sTime2 = sTime2.Split("ms".ToCharArray())[0].Trim();
      double Time1 = 0;
      double Time2 = 0;
      // Parses with the current culture; text that fails to parse leaves 0, so such a row sorts as
      // zero.
      double.TryParse(sTime1, out Time1);
      double.TryParse(sTime2, out Time2);
      if (Time1 < Time2)
        return 1;
      if (Time2 < Time1)
        return -1;
      return 0;
    }
  }

  class RAPIDProfilerParseException : Exception
  {
    public RAPIDProfilerParseException()
    {
    }
  }
}
