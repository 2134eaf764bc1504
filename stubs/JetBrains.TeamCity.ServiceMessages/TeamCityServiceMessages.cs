// Stand-in for JetBrains.TeamCity.ServiceMessages.Write.Special: writes TeamCity test service messages to standard output.
using System;
using System.IO;
using System.Text;

namespace JetBrains.TeamCity.ServiceMessages.Write.Special {
	public class TeamCityServiceMessages {
		private readonly TextWriter output;

		public TeamCityServiceMessages() : this(Console.Out) { }

		public TeamCityServiceMessages(TextWriter output) {
			this.output = output;
		}

		public ITeamCityWriter CreateWriter() => new TeamCityWriter(output);

		/// <summary>
		/// A value in a service message: | ' [ ] and line breaks get a '|' before a letter or
		/// themselves; characters beyond ASCII become |0xNNNN.
		/// </summary>
		public static string Escape(string s) {
			var sb = new StringBuilder();
			foreach (char c in s ?? "") {
				switch (c) {
					case '|': sb.Append("||"); break;
					case '\'': sb.Append("|'"); break;
					case '\n': sb.Append("|n"); break;
					case '\r': sb.Append("|r"); break;
					case '[': sb.Append("|["); break;
					case ']': sb.Append("|]"); break;
					default:
						if (c > 127) {
							sb.Append("|0x").Append(((int)c).ToString("x4"));
						} else {
							sb.Append(c);
						}
						break;
				}
			}
			return sb.ToString();
		}

		internal static void Write(TextWriter output, string messageName, params string[] attributes) {
			var sb = new StringBuilder("##teamcity[").Append(messageName);
			for (int i = 0; i + 1 < attributes.Length; i += 2) {
				sb.Append(' ').Append(attributes[i]).Append("='").Append(Escape(attributes[i + 1])).Append('\'');
			}
			output.WriteLine(sb.Append(']').ToString());
			output.Flush();
		}
	}

	public interface ITeamCityTestsSubWriter : IDisposable {
		ITeamCityTestsSubWriter OpenTestSuite(string suiteName);
		ITeamCityTestWriter OpenTest(string testName);
	}

	public interface ITeamCityWriter : ITeamCityTestsSubWriter { }

	/// <summary>
	/// In this stub the test writer offers only WriteFailed, whereas the library's
	/// ITeamCityTestWriter also has members for ignored tests, test output and duration.
	/// </summary>
	public interface ITeamCityTestWriter : IDisposable {
		void WriteFailed(string errorMessage, string errorDetails);
	}

	/// <summary>
	/// The root writer, or an open suite (suiteName set) that is closed on Dispose.
	/// </summary>
	internal class TeamCityWriter : ITeamCityWriter {
		private readonly TextWriter output;
		private readonly string suiteName;

		internal TeamCityWriter(TextWriter output, string suiteName = null) {
			this.output = output;
			this.suiteName = suiteName;
		}

		public ITeamCityTestsSubWriter OpenTestSuite(string name) {
			TeamCityServiceMessages.Write(output, "testSuiteStarted", "name", name);
			return new TeamCityWriter(output, name);
		}

		public ITeamCityTestWriter OpenTest(string testName) {
			TeamCityServiceMessages.Write(output, "testStarted", "name", testName);
			return new TeamCityTestWriter(output, testName);
		}

		public void Dispose() {
			if (suiteName != null) {
				TeamCityServiceMessages.Write(output, "testSuiteFinished", "name", suiteName);
			}
		}
	}

	internal class TeamCityTestWriter : ITeamCityTestWriter {
		private readonly TextWriter output;
		private readonly string name;
		private readonly DateTime start = DateTime.Now;

		internal TeamCityTestWriter(TextWriter output, string name) {
			this.output = output;
			this.name = name;
		}

		public void WriteFailed(string errorMessage, string errorDetails) {
			TeamCityServiceMessages.Write(output, "testFailed", "name", name, "message", errorMessage, "details", errorDetails);
		}

		public void Dispose() {
			TeamCityServiceMessages.Write(output, "testFinished", "name", name,
				"duration", ((long)(DateTime.Now - start).TotalMilliseconds).ToString());
		}
	}
}
