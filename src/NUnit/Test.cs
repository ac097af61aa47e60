using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Soap;

namespace NUnit
{
	public class TestBench
	{
		private TestListener guard;
		private bool pFailed;

		public bool Run(string testName, TestCase testMethod)
		{
			bool result;
			try
			{
				guard.Failed = false;
				result = testMethod();
				if (guard.Failed) result = false;
			}
			catch (Exception)
			{
				result = false;
			}
			if (!result) pFailed = true;
			return result;
		}

		public bool Run(string testName, TestCaseWithStrings testMethod, string[] arguments)
		{
			bool result;
			try
			{
				guard.Failed = false;
				result = testMethod(arguments);
				if (guard.Failed) result = false;
			}
			catch (Exception)
			{
				result = false;
			}
			if (!result) pFailed = true;
			return result;
		}

		private class TestListener : TextWriterTraceListener
		{
			private bool pFailed;

			public TestListener(string logFileName)
				: base(new System.IO.StreamWriter(logFileName))
			{
			}

			public override void Fail(string message, string detailMessage)
			{
				Failed = true;
				base.Fail(message, detailMessage);
			}

			public override void Fail(string message)
			{
				Failed = true;
				base.Fail(message);
			}

			public bool Failed
			{
				get { return pFailed; }
				set { pFailed = value; }
			}
		}

		private static bool IsDebugModeEnabled()
		{
#if DEBUG
			return true;
#else
      return false;
#endif
		}

		public TestBench(string logFileName)
		{
			if (!IsDebugModeEnabled())
			{
				throw new Exception("Debug support missing");
			}
			// An earlier bench's listener is closed with its log file before it is dropped.
			foreach (TraceListener listener in Debug.Listeners)
				if (listener is TestListener) listener.Close();
			Debug.Listeners.Clear();
			Debug.AutoFlush = true;
			guard = new TestListener(logFileName);
			Debug.Listeners.Add(guard);
		}

		public bool Failed
		{
			get { return pFailed; }
		}

	}

	public class Comparer
	{
		private static byte[] Serialize(object obj)
		{
			MemoryStream ms = new MemoryStream();
			SoapFormatter formatter = new SoapFormatter();
			formatter.Serialize(ms, obj);

			byte[] data = new byte[ms.Length];
			ms.Position = 0;
			ms.Read(data, 0, data.Length);
			return data;
		}

		public static void Dump(object obj, string fileName)
		{
			Stream s = new FileStream(fileName, FileMode.Create);
			try
			{
				SoapFormatter formatter = new SoapFormatter();
				formatter.Serialize(s, obj);
			}
			finally
			{
				s.Close();
			}
		}

		public static bool Equals(byte[] a, byte[] b)
		{
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i]) return false;
			}
			return true;
		}

		public static bool Equals(object a, object b)
		{
			if (a == null) return (b == null);
			if (b == null) return (a == null);
			if (a.Equals(b)) return true;
			try
			{
				return Equals(Serialize(a), Serialize(b));
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
