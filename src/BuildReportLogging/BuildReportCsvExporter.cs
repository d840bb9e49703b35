#if UNITY_EDITOR
using System.Collections.Generic;
using System.IO;
using AssetBundleReporting;
using Files;
using UnityEditor;
using UnityEditor.Build.Reporting;
using UnityEngine;

namespace BuildReportLogging
{
	class BuildReportCsvExporter : SingletonBase<BuildReportCsvExporter>
	{
		Dictionary<string, int> logMessageIds;
		Dictionary<string, int> assertMessageIds;
		Dictionary<string, int> warningMessageIds;
		Dictionary<string, int> exceptionMessageIds;
		Dictionary<string, int> errorMessageIds;

		List<string> rowBuffer;

		public void WriteReport()
		{
			StreamWriter stepsWriter = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(string.Concat(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory, "build_steps.csv"));
			WriteStepHeader(stepsWriter);

			BuildReport report = SingletonBase<BuildReportExporter2>.Instance.BuildReport;
			BuildStep[] steps = report.steps;

			for(int stepIndex = 0; stepIndex < steps.Length; stepIndex++)
			{
				BuildStep step = steps[stepIndex];
				rowBuffer.Add(step.depth.ToString());
				rowBuffer.Add(step.name);
				rowBuffer.Add(step.duration.TotalSeconds.ToString("F3"));

				string logIds = "";
				string assertIds = "";
				string warningIds = "";
				string exceptionIds = "";
				string errorIds = "";

				BuildStepMessage[] messages = step.messages;
				for(int messageIndex = 0; messageIndex < messages.Length; messageIndex++)
				{
					BuildStepMessage message = messages[messageIndex];
					LogType messageType = message.type;

					switch(messageType)
					{
					case LogType.Warning:
						if(warningMessageIds.ContainsKey(message.content))
						{
							warningIds = string.Concat(warningIds, "##", warningMessageIds[message.content].ToString());
						}
						else
						{
							int warningId = warningMessageIds.Count;
							warningMessageIds.Add(message.content, warningId);
							warningIds = string.Concat(warningIds, "##", warningId.ToString());
						}
						break;
					case LogType.Assert:
						if(assertMessageIds.ContainsKey(message.content))
						{
							assertIds = string.Concat(assertIds, "##", assertMessageIds[message.content].ToString());
						}
						else
						{
							int assertId = assertMessageIds.Count;
							assertMessageIds.Add(message.content, assertId);
							assertIds = string.Concat(assertIds, "##", assertId.ToString());
						}
						break;
					case LogType.Error:
						if(errorMessageIds.ContainsKey(message.content))
						{
							errorIds = string.Concat(errorIds, "##", errorMessageIds[message.content].ToString());
						}
						else
						{
							int errorId = errorMessageIds.Count;
							errorMessageIds.Add(message.content, errorId);
							errorIds = string.Concat(errorIds, "##", errorId.ToString());
						}
						break;
					case LogType.Log:
						if(logMessageIds.ContainsKey(message.content))
						{
							logIds = string.Concat(logIds, "##", logMessageIds[message.content].ToString());
						}
						else
						{
							int logId = logMessageIds.Count;
							logMessageIds.Add(message.content, logId);
							logIds = string.Concat(logIds, "##", logId.ToString());
						}
						break;
					case LogType.Exception:
						if(exceptionMessageIds.ContainsKey(message.content))
						{
							exceptionIds = string.Concat(exceptionIds, "##", exceptionMessageIds[message.content].ToString());
						}
						else
						{
							int exceptionId = exceptionMessageIds.Count;
							exceptionMessageIds.Add(message.content, exceptionId);
							exceptionIds = string.Concat(exceptionIds, "##", exceptionId.ToString());
						}
						break;
					}
				}

				rowBuffer.Add(logIds);
				rowBuffer.Add(assertIds);
				rowBuffer.Add(warningIds);
				rowBuffer.Add(exceptionIds);
				rowBuffer.Add(errorIds);
				CsvOutput.CsvHelper.WriteRow(stepsWriter, rowBuffer, 8);
				rowBuffer.Clear();
			}

			stepsWriter.Flush();

			List<string> header = new List<string>(2);
			header.Add("ID");
			header.Add("Content");

			StreamWriter logWriter, assertWriter, warningWriter, exceptionWriter, errorWriter;

			logWriter = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(string.Concat(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory, "log_msgs.csv"));
			CsvOutput.CsvHelper.WriteRow(logWriter, header, 2);

			foreach(var kvp in logMessageIds)
			{
				rowBuffer.Clear();
				rowBuffer.Add(kvp.Value.ToString());
				rowBuffer.Add(kvp.Key);
				CsvOutput.CsvHelper.WriteRow(logWriter, rowBuffer, 2);
			}

			logWriter.Flush();

			assertWriter = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(string.Concat(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory, "assert_msgs.csv"));
			CsvOutput.CsvHelper.WriteRow(assertWriter, header, 2);

			foreach(var kvp in assertMessageIds)
			{
				rowBuffer.Clear();
				rowBuffer.Add(kvp.Value.ToString());
				rowBuffer.Add(kvp.Key);
				CsvOutput.CsvHelper.WriteRow(assertWriter, rowBuffer, 2);
			}

			assertWriter.Flush();

			warningWriter = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(string.Concat(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory, "warning_msgs.csv"));
			CsvOutput.CsvHelper.WriteRow(warningWriter, header, 2);

			foreach(var kvp in warningMessageIds)
			{
				rowBuffer.Clear();
				rowBuffer.Add(kvp.Value.ToString());
				rowBuffer.Add(kvp.Key);
				CsvOutput.CsvHelper.WriteRow(warningWriter, rowBuffer, 2);
			}

			warningWriter.Flush();

			exceptionWriter = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(string.Concat(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory, "exception_msgs.csv"));
			CsvOutput.CsvHelper.WriteRow(exceptionWriter, header, 2);

			foreach(var kvp in exceptionMessageIds)
			{
				rowBuffer.Clear();
				rowBuffer.Add(kvp.Value.ToString());
				rowBuffer.Add(kvp.Key);
				CsvOutput.CsvHelper.WriteRow(exceptionWriter, rowBuffer, 2);
			}

			exceptionWriter.Flush();

			errorWriter = SingletonBase<LogWriterCache>.Instance.GetOrOpenWriter(string.Concat(SingletonBase<BuildReportExporter2>.Instance.OutputDirectory, "error_msgs.csv"));
			CsvOutput.CsvHelper.WriteRow(errorWriter, header, 2);

			foreach(var kvp in errorMessageIds)
			{
				rowBuffer.Clear();
				rowBuffer.Add(kvp.Value.ToString());
				rowBuffer.Add(kvp.Key);
				CsvOutput.CsvHelper.WriteRow(errorWriter, rowBuffer, 2);
			}

			errorWriter.Flush();
		}

		void WriteStepHeader(StreamWriter writer)
		{
			rowBuffer.Clear();
			rowBuffer.Add("Depth");
			rowBuffer.Add("StepName");
			rowBuffer.Add("Duration");
			rowBuffer.Add("LogMsgID");
			rowBuffer.Add("AssertMsgID");
			rowBuffer.Add("WarningMsgID");
			rowBuffer.Add("ExceptionMsgID");
			rowBuffer.Add("ErrorMsgID");
			CsvOutput.CsvHelper.WriteRow(writer, rowBuffer, 8);
			rowBuffer.Clear();
		}

		public override void OnFinish()
		{
		}

		public override void OnPrepare()
		{
			logMessageIds = new Dictionary<string, int>();
			assertMessageIds = new Dictionary<string, int>();
			warningMessageIds = new Dictionary<string, int>();
			exceptionMessageIds = new Dictionary<string, int>();
			errorMessageIds = new Dictionary<string, int>();

			rowBuffer = new List<string>(8);
		}
	}
}
#endif
