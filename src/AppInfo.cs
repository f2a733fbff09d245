/*
 * Holds the program's version string and the developer's name and support address as compile-time
 * constants.
 */
using System;using System.Diagnostics;using System.Drawing;using System.IO;using System.Net;using System.Text;using System.Web.Script.Serialization;using System.Windows.Forms;
namespace VelvoRo {
 public static class AppInfo{public const string Version="0.6.16",Developer="BelbeTra® - Computer- und Beratungsservice",Email="support@belbetra.example";}
}
