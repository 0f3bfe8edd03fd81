/*
 * Checks BasePlugin's schedule decisions and trace XML through a minimal plugin whose run hours
 * are a list each test fills in. Every step override returns Success, so only the base class logic
 * is exercised. ReadyToRun takes the time of the last run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using dorvaFen.AdapterManagement.Service.Plugins;
using Dorvafen.ScriptExchange.DataContracts.AutoUpdate;
using Xunit;

namespace dorvaFen.AdapterManagement.Service.Tests
{
    public class BasePluginTests
    {
        /// <summary>
        /// a plugin with a schedule of its own and an open trace bucket
        /// </summary>
        class SchedulePlugin : BasePlugin
        {
            public List<int> Hours = new List<int>();

            /// <summary>
            /// Returning the public Hours list lets a test set the schedule directly.
            /// </summary>
            public override List<int> GetRunTimeHours() { return Hours; }
            public void AddTrace(TraceMessage message) { TraceBucket.Add(message); }

            public override OperationResponse Prepare() { return OperationResponse.Success; }
            public override OperationResponse DoWork(List<object> argsList) { return OperationResponse.Success; }
            public override OperationResponse RollbackCleanup() { return OperationResponse.Success; }
        }

        [Fact]
        public void HourSlotFiresOnceADayAfterItHasPassed()
        {
            var plugin = new SchedulePlugin { Hours = { 0 } };

            // With the last run at 23:00 yesterday, today's 00:00 slot has passed since then, so
            // it is due. With the last run now, that slot lies before it, so nothing is due.
            Assert.True(plugin.ReadyToRun(DateTime.Now.Date.AddHours(-1)));
            Assert.False(plugin.ReadyToRun(DateTime.Now));
        }

        [Fact]
        public void NegativeValueFiresEveryThatManyMinutes()
        {
            var plugin = new SchedulePlugin { Hours = { -30 } };

            // A value of -30 means every 30 minutes. A last run 31 minutes ago is due; one 29
            // minutes ago is not.
            Assert.True(plugin.ReadyToRun(DateTime.Now.AddMinutes(-31)));
            Assert.False(plugin.ReadyToRun(DateTime.Now.AddMinutes(-29)));
        }

        [Fact]
        public void EmptyScheduleNeverFires()
        {
            // Even a last run at DateTime.MinValue does not make an empty hour list due.
            Assert.False(new SchedulePlugin().ReadyToRun(DateTime.MinValue));
        }

        [Fact]
        public void TraceXmlKeepsMarkupAsTextAndDatesWithOffset()
        {
            var plugin = new SchedulePlugin();
            plugin.AddTrace(TraceMessage.CreateInfo("<update file=\"a&b.msi\"/>"));

            var doc = new XmlDocument();
            doc.LoadXml(plugin.GetTraceXML());
            var message = doc.SelectSingleNode("/trace/message");

            // InnerText decodes entities, so this equality shows the message's markup and
            // ampersand were stored escaped as text rather than parsed into elements. The level is
            // prefixed with one space.
            Assert.Equal("INFO <update file=\"a&b.msi\"/>", message.InnerText);
            var dt = DateTimeOffset.ParseExact(message.Attributes["dt"].Value, "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            // The dt attribute must carry the local UTC offset, not only a local time.
            Assert.Equal(DateTimeOffset.Now.Offset, dt.Offset);
        }
    }
}
