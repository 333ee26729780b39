/*
 * Builds log entries for one traced member and routes each one to the configured outputs. Start,
 * Error, Information and Stop calls each create a DebugLine and pass it to WriteToTargets.
 * WriteToTargets uses the static Debugger.Debugtarget flags to raise the string events, raise the
 * object events and append to a log file. That file's name and running size are kept in the static
 * DebugFileManager cache. The instance shares its tag, last exception, indent level, extension
 * data and file identity with its parent UserDebug. StartMemberDebugging sets MethodName and the
 * start time that StopMemberDebugging reads, and each Stop call lowers the parent's indent level
 * by one.
 */
using System;
using System.IO;
using System.Reflection;

namespace Storage.CrmDataProvider.PerfectCoding
{
	[System.SerializableAttribute()]
	public class TaggedDebugger : Storage.CrmDataProvider.PerfectCoding.IDebugger, Storage.CrmDataProvider.PerfectCoding.IStaticDebugger
	{

		/// <summary>
		/// Backing delegate for OnWriteLogLine. WriteToTargets invokes it with the formatted text
		/// by ref, so a handler can replace the text that later handlers and the file receive.
		/// </summary>
		private Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine OnWriteLogLineEvent;

		/// <summary>
		/// Backing delegate for OnWriteLogLineExtension; it receives the same ref text plus the
		/// parent's DebugExtensionData.
		/// </summary>
		private Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension OnWriteLogLineExtensionEvent;

		/// <summary>
		/// Backing delegate for OnWriteLogObject; it receives the DebugLine object itself rather
		/// than its formatted text.
		/// </summary>
		private Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject OnWriteLogObjectEvent;

		private Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension OnWriteLogObjectExtensionEvent;

		/// <summary>
		/// Passed as the indent of every DebugLine this instance creates; nothing in this class
		/// changes it from empty.
		/// </summary>
		private string _indentLevel = string.Empty;

		/// <summary>
		/// A new GUID per instance, written into every line so that entries from different
		/// debuggers can be told apart in a shared file.
		/// </summary>
		private string instanceID = System.Guid.NewGuid().ToString();

		private System.DateTime debugStartTS = System.DateTime.Now;

		/// <summary>
		/// Set at construction and reset by StartMemberDebugging. The Stop methods measure Duration
		/// from it, so a Stop without a Start measures from construction.
		/// </summary>
		private System.DateTime methodStartTS = System.DateTime.Now;

		/// <summary>
		/// Field initializers run inside the constructor, so GetCallingAssembly here records the
		/// assembly of the code that created this instance; the name is stamped on every line.
		/// </summary>
		internal string callingAssemblyName = System.Reflection.Assembly.GetCallingAssembly().FullName;

		/// <summary>
		/// Owner of this debugger. ParentTag, LastException and WriteToTargets read its state, and
		/// the Stop methods decrement its IndentLevel.
		/// </summary>
		private Storage.CrmDataProvider.PerfectCoding.UserDebug parent = null;

		/// <summary>
		/// The add and remove accessors of all four events use the same lock-free loop. Each reads
		/// the current delegate, builds the combined or reduced one, and publishes it with
		/// Interlocked.CompareExchange only if the field still holds the value that was read. If
		/// another thread changed the field in the meantime, the exchange returns that newer value
		/// and the loop retries with it, so no concurrent subscription is lost.
		/// </summary>
		public event Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine OnWriteLogLine
		{
			add
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine inst = this.OnWriteLogLineEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine)System.Delegate.Combine(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine>(ref this.OnWriteLogLineEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
			// Delegate.Remove returns the list unchanged when the handler is not subscribed, and
			// returns null once the last handler is removed.
			remove
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine inst = this.OnWriteLogLineEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine)System.Delegate.Remove(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLine>(ref this.OnWriteLogLineEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
		}

		public event Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension OnWriteLogLineExtension
		{
			add
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension inst = this.OnWriteLogLineExtensionEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension)System.Delegate.Combine(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension>(ref this.OnWriteLogLineExtensionEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
			remove
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension inst = this.OnWriteLogLineExtensionEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension)System.Delegate.Remove(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogLineExtension>(ref this.OnWriteLogLineExtensionEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
		}

		/// <summary>
		/// Raised only when Debugtarget includes eObjectEvent; a debugger created with isNew has
		/// the static collectors subscribed here.
		/// </summary>
		public event Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject OnWriteLogObject
		{
			add
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject inst = this.OnWriteLogObjectEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject)System.Delegate.Combine(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject>(ref this.OnWriteLogObjectEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
			remove
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject inst = this.OnWriteLogObjectEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject)System.Delegate.Remove(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject>(ref this.OnWriteLogObjectEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
		}

		public event Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension OnWriteLogObjectExtension
		{
			add
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension inst = this.OnWriteLogObjectExtensionEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension)System.Delegate.Combine(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension>(ref this.OnWriteLogObjectExtensionEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
			remove
			{
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension inst = this.OnWriteLogObjectExtensionEvent;
				Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension slot;
				do
				{
					slot = inst;
					Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension updated = (Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension)System.Delegate.Remove(slot, value);
					inst = System.Threading.Interlocked.CompareExchange<Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension>(ref this.OnWriteLogObjectExtensionEvent, updated, slot);
				}
				while ((object)inst != (object)slot);
			}
		}

		/// <summary>
		/// With isNew true, the static Debugger collectors are attached to both object events, so
		/// every entry from this instance also reaches them while the eObjectEvent target is on.
		/// With false, the instance starts with no subscribers.
		/// </summary>
		internal TaggedDebugger(Storage.CrmDataProvider.PerfectCoding.UserDebug inParent,  int inDepth, bool isNew = true)
		{
			this.parent = inParent;
			if (isNew)
			{
				// 1st level debugger must subscribe to the static methods(useful if debugger used to debug just the one dll only)
				this.OnWriteLogObject += new Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObject(Storage.CrmDataProvider.PerfectCoding.Debugger.Debugger_OnLogObjectCollectorEvent);
				this.OnWriteLogObjectExtension += new Storage.CrmDataProvider.PerfectCoding.Debugger.WriteLogObjectExtension(Storage.CrmDataProvider.PerfectCoding.Debugger.Debugger_OnLogObjectExtensionCollectorEvent);
			}
		}

		/// <summary>
		/// Returns the parent's Tag, or null when there is no parent; WriteToTargets falls back to
		/// this value for LegacyColumnInvokes.
		/// </summary>
		public object ParentTag
		{
			get
			{
				if (parent != null)
				{
					return parent.Tag;
				}
				return null;
			}
		}

		public string IndentLevel
		{
			get { return this._indentLevel; }
			private set { this._indentLevel = string.Empty; }
		}
		private string methodheader;

		public string MethodHeader
		{
			get { return this.methodheader; }
			private set { this.methodheader = value; }
		}
		/// <summary>
		/// Set by WriteMemberStart and written into every later line of this instance, including
		/// the Stop message.
		/// </summary>
		public string MethodName
		{
			get; set;
		}
		/// <summary>
		/// Reads and writes go straight to the parent, so all debuggers of one parent share a
		/// single last exception; the setter does nothing when there is no parent.
		/// </summary>
		public System.Exception LastException
		{
			get
			{ return parent.LastException; }
			set
			{
				if (parent != null)
				{
					parent.LastException = value;
				}
			}
		}
		/// <summary>
		/// Writes the start line first and only then resets the start time, so the time spent
		/// building the stack text is not counted in the Duration reported by the Stop methods.
		/// </summary>
		public void StartMemberDebugging(string inOptionalMethodName, string inMessage)
		{
			this.WriteMemberStart(inOptionalMethodName, inMessage);
			this.methodStartTS = System.DateTime.Now;
		}
		#region "Debug DLL"

		internal void WriteMemberStart(string inOptionalMethodName, string inMessage)
		{
			System.String stackOutput = string.Empty;
			int startStackFrame = 3;
			System.Reflection.MethodBase inf = null;
			System.Diagnostics.StackTrace InvokingStackTrace = null;

			System.String outputLine;
			// Outputting the invoked Method
			outputLine = string.Empty;
			// A stack trace is captured when no name is given or full traces are on. The
			// full-trace block below runs only when FullStackTrace is set, so InvokingStackTrace
			// is never null when that block reads it.
			if (string.IsNullOrEmpty(inOptionalMethodName) || Storage.CrmDataProvider.PerfectCoding.Debugger.FullStackTrace)
			{
				InvokingStackTrace = new System.Diagnostics.StackTrace();
				startStackFrame = 3;
				// Frame index 3 is taken as the method whose name is logged; frames 0 to 2 are
				// skipped.
				inf = InvokingStackTrace.GetFrame(startStackFrame).GetMethod();
				string testName = inf.Name;

				// if the method that is invoking me has the attribute of MethodName, used that
				System.String customName = string.Empty;
				// A MethodName attribute on that method overrides the reflected name; any failure
				// while reading the attribute is swallowed and the reflected name is kept.
				if (inf.GetCustomAttributes(typeof(MethodName), false).Length > 0)
					try
					{
						customName = customName + ((MethodName)(inf.GetCustomAttributes(typeof(MethodName), false))[0]).Name;
					}
					catch
					{ }
				if (!string.IsNullOrEmpty(customName)) testName = customName;


				this.MethodName = testName;
				// No separator is inserted, so a method named Save gives the header "SaveStack
				// (bottom-up): ".
				outputLine = testName + "Stack (bottom-up): ";
				MethodHeader = outputLine;
			}
			else
			{
				// With a given name and full traces off, no stack is captured and outputLine stays
				// empty.
				this.MethodName = inOptionalMethodName;
				MethodHeader = inOptionalMethodName;
			}

			if (Storage.CrmDataProvider.PerfectCoding.Debugger.FullStackTrace)
			{
				// Frames are listed from index 4 upward, one past the frame used for the name.
				startStackFrame = startStackFrame + 1;
				stackOutput = string.Empty;

				// The bound is the smaller of startStackFrame plus StackTraceLogDepth and
				// FrameCount. With 10 frames and a depth of 3, frames 4, 5 and 6 are listed; with
				// 5 frames, only frame 4 is listed.
				for (int stackframe = startStackFrame; stackframe < (((startStackFrame + Storage.CrmDataProvider.PerfectCoding.Debugger.StackTraceLogDepth) > InvokingStackTrace.FrameCount) ? InvokingStackTrace.FrameCount : (startStackFrame + Storage.CrmDataProvider.PerfectCoding.Debugger.StackTraceLogDepth)); stackframe++)
				{
					inf = InvokingStackTrace.GetFrame(stackframe).GetMethod();
					// Each frame adds "< Name(Type1,Type2)". TrimEnd drops the trailing comma, and
					// a method with no parameters gives "()".
					stackOutput = stackOutput + "< " + inf.Name;
					System.Reflection.ParameterInfo[] parameters = inf.GetParameters();
					stackOutput += "(";
					foreach (System.Reflection.ParameterInfo param in parameters)
					{
						stackOutput = stackOutput + param.ParameterType.ToString() + ",";
					}
					stackOutput = stackOutput.TrimEnd(',') + ")";
				}
				outputLine += stackOutput;
				MethodHeader = outputLine;
			}
			// The message that Create sets is replaced with outputLine on the next line, so the
			// written line carries the header and stack text.
			DebugLine debug = DebugLine.Create(Storage.CrmDataProvider.PerfectCoding.Debugger.eMsgType.StartBlock, IndentLevel, instanceID, this.MethodName + inMessage, this.callingAssemblyName, this.ParentTag);
			debug.Message = outputLine;
			this.WriteToTargets(debug);
		}
		/// <summary>
		/// Writes one exception as a run of lines in a fixed order: the type, the optional
		/// information, the message, a fault detail for two service fault types, the stack trace,
		/// and the type again as a closing line.
		/// </summary>
		private void DebugError(System.String inInformation, System.Exception inException, System.String inIL)
		{
			System.String errorstring = string.Empty;

			// A null exception is replaced so that the dereferences below cannot fail; its message
			// is then logged as the error text.
			if (inException == null)
				inException = new System.ArgumentException("(DebugError Exception is null)");

			errorstring = errorstring + "*** TYPE:" + inException.GetType().ToString();
			DebugLine debug = DebugLine.Create(Debugger.eMsgType.Error, IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, ParentTag);
			debug.Message = errorstring;
			WriteToTargets(debug);
			// inInformation must not be null; the Error overloads pass string.Empty when there is
			// no information, which skips this line.
			if (inInformation.Length > 0)
			{
				errorstring = "***" + inInformation;
				debug = DebugLine.Create(Debugger.eMsgType.Error, IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, ParentTag);
				debug.Message = errorstring;
				WriteToTargets(debug);
			}

			errorstring = string.Empty;
			errorstring = errorstring + "***" + inException.Message;
			debug = DebugLine.Create(Debugger.eMsgType.Exception, IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, ParentTag);
			debug.Message = errorstring;
			WriteToTargets(debug);
			// The match is on the full type name as a string, so no compile-time reference to the
			// service fault types is needed and their properties are read by reflection.
			switch (inException.GetType().FullName)
			{
				case ("System.ServiceModel.FaultException`1[Microsoft.Xrm.Sdk.OrganizationServiceFault]"):
					object errorInfo = null;
					PropertyInfo propInfo;
					// Detail is read by reflection and then its Message property; without a Detail
					// the line reads "***(NO DETAIL)".
					propInfo = inException.GetType().GetProperty("Detail", BindingFlags.Instance | BindingFlags.Public);
					if (propInfo != null)
						errorInfo = propInfo.GetValue(inException, null);
					errorstring = string.Empty;
					if (errorInfo != null)
					{
						propInfo = errorInfo.GetType().GetProperty("Message", BindingFlags.Instance | BindingFlags.Public);
						errorstring = errorstring + "***" + propInfo.GetValue(errorInfo, null).ToString();
					}
					else
						errorstring += "***(NO DETAIL)";
					debug = DebugLine.Create(Debugger.eMsgType.Exception, this.IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, this.ParentTag);
					debug.Message = errorstring;
					WriteToTargets(debug);
					break;
				// errorstring still holds "***" plus the exception message from above. For the
				// message "Timeout" and HResult 5, the line reads "***Timeout***HResult:5". The
				// line is written whenever the property exists, even when its value is null.
				case ("System.ServiceModel.FaultException`1[System.ServiceModel.ExceptionDetail]"):
					propInfo = inException.GetType().GetProperty("HResult", BindingFlags.Instance | BindingFlags.Public);
					if (propInfo != null)
					{
						Object myResult = propInfo.GetValue(inException, null);
						if (myResult != null)
						{
							errorstring = errorstring + "***HResult:" + myResult.ToString();
						}
						debug = DebugLine.Create(Debugger.eMsgType.Exception, this.IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, this.ParentTag);
						debug.Message = errorstring;
						WriteToTargets(debug);
					}
					break;
				default:
					break;
			}
			errorstring = string.Empty;
			errorstring = errorstring + "***" + System.Environment.NewLine + inException.StackTrace;
			// inIL is added to the indent of this line only, which is how InnerError marks the
			// trace of an inner exception. Newlines become <-BR-> so the whole trace stays one
			// entry.
			debug = DebugLine.Create(Debugger.eMsgType.StackTrace, this.IndentLevel + inIL, instanceID, this.MethodName, this.callingAssemblyName, this.ParentTag);
			debug.Message = (errorstring).Replace(System.Environment.NewLine, "<-BR->");
			WriteToTargets(debug);
			// The closing error line holds the exception type only; the trace has its own line
			// above.
			errorstring = "***" + inException.GetType().ToString();
			debug = DebugLine.Create(Debugger.eMsgType.Error, IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, ParentTag);
			debug.Message = errorstring;
			WriteToTargets(debug);
		}
		/// <summary>
		/// Wraps the text in a plain Exception, so the lines show System.Exception as the type and
		/// the text as the message. The exception was never thrown, so its StackTrace is null and
		/// the trace line holds only the prefix.
		/// </summary>
		public void Error(System.String errorMessage)
		{
			System.Exception e = new System.Exception(errorMessage);
			this.DebugError(string.Empty, e, string.Empty);
		}
		public void Error(System.Exception inException)
		{
			this.DebugError(string.Empty, inException, string.Empty);
		}
		public void Error(System.String inInformation, System.Exception inException)
		{
			this.DebugError(inInformation, inException, string.Empty);
		}
		public void InnerError(System.Exception inException)
		{
			this.DebugError(string.Empty, inException, "(InnerException)");
		}
		/// <summary>
		/// Passes a caller-built line to the outputs without setting its indent, instance or method
		/// name; WriteToTargets still fills LegacyColumnInvokes.
		/// </summary>
		public void Write(DebugLine inMsg)
		{
			this.WriteToTargets(inMsg);
		}

		public void Information(String inMsg)
		{
			Storage.CrmDataProvider.PerfectCoding.DebugLine debug = Storage.CrmDataProvider.PerfectCoding.DebugLine.Create(Storage.CrmDataProvider.PerfectCoding.Debugger.eMsgType.Information, IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, ParentTag);
			// inMsg must not be null; newlines become <-BR-> so a multi-line message stays one
			// entry.
			debug.Message = inMsg.Replace(System.Environment.NewLine, "<-BR->");
			this.WriteToTargets(debug);
		}

		/// <summary>
		/// Duration is the number of seconds since methodStartTS: a Start at 10:00:00.0 and a Stop
		/// at 10:00:01.5 give " Duration:1.5". The parent's IndentLevel is lowered even when no
		/// matching Start was made, and parent must not be null here.
		/// </summary>
		public void StopMemberDebugging()
		{
			System.String outputLine = "Stopping " + this.MethodName;
			outputLine = outputLine + " Duration:" + (System.DateTime.Now - methodStartTS).TotalSeconds.ToString();


			Storage.CrmDataProvider.PerfectCoding.DebugLine debug = Storage.CrmDataProvider.PerfectCoding.DebugLine.Create(Storage.CrmDataProvider.PerfectCoding.Debugger.eMsgType.EndBlock, IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, ParentTag);

			debug.Message = outputLine;
			this.WriteToTargets(debug);
			parent.IndentLevel = parent.IndentLevel - 1;
		}
		/// <summary>
		/// Works like the overload above, with dbgFinallyMessage added after the method name, for
		/// example "Stopping Save: done)".
		/// </summary>
		public void StopMemberDebugging(System.String dbgFinallyMessage)
		{
			System.String outputLine = "Stopping " + this.MethodName + ": " + dbgFinallyMessage + ")";
			outputLine = outputLine + " Duration:" + (System.DateTime.Now - methodStartTS).TotalSeconds.ToString();

			Storage.CrmDataProvider.PerfectCoding.DebugLine debug = Storage.CrmDataProvider.PerfectCoding.DebugLine.Create(Storage.CrmDataProvider.PerfectCoding.Debugger.eMsgType.EndBlock, IndentLevel, instanceID, this.MethodName, this.callingAssemblyName, ParentTag);
			debug.Message = outputLine;
			WriteToTargets(debug);
			parent.IndentLevel = parent.IndentLevel - 1;
		}

		/// <summary>
		/// Reflects the static Debugger flag, so all instances switch on and off together; it gates
		/// only the file target.
		/// </summary>
		public bool Active
		{
			get { return Storage.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive; }
		}

		/// <summary>
		/// Sends one entry to every output enabled in Debugger.Debugtarget. Each flag is tested on
		/// its own, so one entry can reach the events and the file.
		/// </summary>
		private void WriteToTargets(Storage.CrmDataProvider.PerfectCoding.DebugLine inDebugMsg)
		{
			// Both try blocks catch every exception, so a logging failure never reaches the
			// caller; a failure before the write drops only that entry.
			try
			{
				string FileName;
				string mFileName;
				System.IO.DirectoryInfo newdir;

				// The text is formatted before LegacyColumnInvokes is set below. The string events
				// and the file therefore get the text as it was before that assignment, while the
				// object events receive the updated DebugLine.
				System.String formattedOutput = inDebugMsg.ToString();

				// LegacyColumnInvokes takes the parent's LocalRequestID when extension data
				// exists, otherwise the parent tag, and otherwise keeps its current value.
				if (parent.DebugExtensionData != null)
				{
					inDebugMsg.LegacyColumnInvokes = parent.DebugExtensionData.LocalRequestID.ToString();
				}
				else if (ParentTag != null)
				{
					inDebugMsg.LegacyColumnInvokes = ParentTag.ToString();
				}

				// The event targets fire before, and regardless of, the Active check further down.
				if ((Storage.CrmDataProvider.PerfectCoding.Debugger.Debugtarget & Storage.CrmDataProvider.PerfectCoding.Debugger.eDebugTarget.eEvent) == Storage.CrmDataProvider.PerfectCoding.Debugger.eDebugTarget.eEvent)

				{
					if (OnWriteLogLineEvent != null)
					{
						// The ref parameter lets handlers rewrite formattedOutput; the extension
						// event and the file then use the rewritten text.
						OnWriteLogLineEvent(ref formattedOutput);
					};

					if (OnWriteLogLineExtensionEvent != null && parent != null)
					{
						OnWriteLogLineExtensionEvent(ref formattedOutput, parent.DebugExtensionData);
					};
				}

				if ((Storage.CrmDataProvider.PerfectCoding.Debugger.Debugtarget & Storage.CrmDataProvider.PerfectCoding.Debugger.eDebugTarget.eObjectEvent) == Storage.CrmDataProvider.PerfectCoding.Debugger.eDebugTarget.eObjectEvent)
				{
					if (OnWriteLogObjectEvent != null)
					{
						OnWriteLogObjectEvent(inDebugMsg);
					}
					;
					if (OnWriteLogObjectExtensionEvent != null && parent != null)
					{
						OnWriteLogObjectExtensionEvent(inDebugMsg, parent.DebugExtensionData);
					}
					;
				}

				// Everything after this point belongs to the file target.
				if ((Storage.CrmDataProvider.PerfectCoding.Debugger.Debugtarget & Storage.CrmDataProvider.PerfectCoding.Debugger.eDebugTarget.eFile) != Storage.CrmDataProvider.PerfectCoding.Debugger.eDebugTarget.eFile)
				{
					return;
				}
				// The file is written when either DebuggingIsActive or FetchDebuggingIsActive is
				// set.
				if (Active == false && !Storage.CrmDataProvider.PerfectCoding.Debugger.FetchDebuggingIsActive)
				{
					return;
				};
				// With no folder configured, the temp path is stored in the static setting, so
				// later calls from any instance use it without reaching this branch.
				if (Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFolderLocation == string.Empty)
				{
					if (!Storage.CrmDataProvider.PerfectCoding.Debugger.DebugToTempOnNoFolder)
					{
						return;
					}
					Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFolderLocation = System.IO.Path.GetTempPath();

				};

				try
				{
					FileName = System.IO.Path.Combine(Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFolderLocation, parent.DebugFileName);
					System.String AssemblyWithDebugSignature = parent.Identity;
					// Delete left over debug files from prior process runs.
					if (Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache.Count == 0)
					{
						// Cleanup runs only while the cache is empty. The prefix is the file name
						// with ".txt" turned into ".", so trace.txt gives "trace.", which matches
						// the per-user files named below. Names containing _detail.txt are kept,
						// and a match is deleted only when DebugFileManager returns true for its
						// path.
						string orignalfilename = new FileInfo(FileName).Name.Replace(".txt", ".");
						System.IO.DirectoryInfo rootdir = new FileInfo(FileName).Directory;
						// Logs go into a debuglogs subfolder unless the configured folder already
						// is one; the name comparison ignores case.
						if (rootdir.Name.ToLower() != "debuglogs")
						{
							rootdir = new System.IO.DirectoryInfo(System.IO.Path.Combine(rootdir.FullName, "debuglogs"));
							if (!rootdir.Exists) rootdir.Create();
						}
						System.Reflection.MethodInfo miGetFiles = null;
						Type type = rootdir.GetType();
						// GetFiles(string, SearchOption) is found and called through reflection;
						// if that overload is not found, the cleanup is skipped.
						miGetFiles = type.GetMethod("GetFiles", new Type[2] { typeof(string), typeof(SearchOption) });
						if (miGetFiles != null)
						{
							foreach (System.IO.FileInfo afile in (System.IO.FileInfo[])miGetFiles.Invoke(rootdir, new object[2] { "*.txt", SearchOption.TopDirectoryOnly }))
								if (!afile.Name.ToLower().Contains("_detail.txt".ToLower()))
									if (afile.Name.StartsWith(orignalfilename))
										if (Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager(afile.FullName))
											System.IO.File.Delete(afile.FullName);
						}
					};

					// The cache is keyed by parent.Identity. The first entry for an identity fixes
					// its file, and later entries reuse that file or roll it over.
					if (!Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache.ContainsKey(AssemblyWithDebugSignature))
					{
						mFileName = string.Empty;
						System.IO.FileInfo newfile;
						newfile = new System.IO.FileInfo(FileName);
						if (newfile.Directory.Name.ToLower() != "debuglogs")
						{
							newdir = new System.IO.DirectoryInfo(System.IO.Path.Combine(newfile.DirectoryName, "debuglogs"));
							if (!newdir.Exists)
							{
								newdir.Create();
							}
							mFileName = System.IO.Path.Combine(newdir.FullName, newfile.Name);
						}
						else
							mFileName = newfile.FullName;
						// The user identity and the day are inserted before .txt. For example,
						// logs\trace.txt for user u1 becomes logs\debuglogs\trace.u1.yyyyMMdd,
						// with the day's digits, followed by .txt.
						mFileName = mFileName.Replace(".txt", "." + parent.UserIdentity + "." + System.DateTime.Now.ToString("yyyyMMdd") + ".txt");
						// The size starts at 0 even if a file of that name already exists, so the
						// count tracks only the bytes this process has written.
						Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache.Add(AssemblyWithDebugSignature, new DebugFileInfo(mFileName, 0));
						FileName = mFileName;
					}
					else
					{
						// Once the tracked size passes 10485760 bytes, the cache entry is pointed
						// at a new name in the old file's folder and its size restarts at 0.
						if (Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache[AssemblyWithDebugSignature].fileSize() > 10485760) // 10 megabytes
						{
							System.IO.FileInfo oldfile = new System.IO.FileInfo(Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache[AssemblyWithDebugSignature].fileName());
							System.IO.FileInfo newfile = new System.IO.FileInfo(FileName);
							mFileName = string.Empty;
							// The time is part of the new name, so it differs from the current file
							// also on the day that file was started.
							mFileName = System.IO.Path.Combine(oldfile.DirectoryName, newfile.Name.Replace(".txt", "." + parent.UserIdentity + "." + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt"));

							Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache[key: AssemblyWithDebugSignature].fileName(mFileName);
							Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache[AssemblyWithDebugSignature].fileSize(0);
							// The old file is deleted only when DebugFileManager returns true for
							// the path built from its name with the day inserted before .txt.
							if (Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager(oldfile.FullName.Replace(".txt", System.DateTime.Now.ToString("yyyyMMdd") + ".txt")))
							{
								System.IO.File.Delete(oldfile.FullName);
							}
						}

						FileName = Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache[AssemblyWithDebugSignature].fileName();
					}
					String dir = System.IO.Path.GetDirectoryName(FileName);
					System.IO.DirectoryInfo ddir = new System.IO.DirectoryInfo(dir);
					if (!ddir.Exists) { ddir.Create(); }
					System.IO.FileStream outputFile = null;
					// A new file is created and an existing one is appended to; the stream is
					// closed in finally even when Write throws.
					if (System.IO.File.Exists(FileName) == false)
					{
						outputFile = new System.IO.FileStream(FileName, System.IO.FileMode.Create);
					}
					else
					{
						outputFile = new System.IO.FileStream(FileName, System.IO.FileMode.Append);
					}
					// Each entry is prefixed with CRLF. The true flag of UTF8Encoding affects only
					// GetPreamble, and GetBytes returns no byte order mark, so none is written.
					byte[] data = new System.Text.UTF8Encoding(true).GetBytes("\r\n" + formattedOutput);
					try
					{
						outputFile.Write(data, 0, data.Length);
					}
					finally
					{
						outputFile.Close();
					}
					// The tracked size grows by the bytes just written; if the write throws, the
					// catch below skips this update.
					Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache[AssemblyWithDebugSignature].fileSize(Storage.CrmDataProvider.PerfectCoding.Debugger.DebugFileManager().DebugFilesCache[AssemblyWithDebugSignature].fileSize() + data.Length);
				}
				catch (System.Exception)
				{
				};
			}
			catch (System.Exception)
			{
			};
		}
		#endregion
	}

	/// <summary>
	/// Adds StartMemberDebugging to IDebugger; TaggedDebugger implements it by writing the start
	/// line and then resetting its timer.
	/// </summary>
	public interface IStaticDebugger : Storage.CrmDataProvider.PerfectCoding.IDebugger
	{
		void StartMemberDebugging(string memberName, string additionalMessage);
	}
}
