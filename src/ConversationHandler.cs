/*
 * Handles one chat conversation by subscribing to the switchboard's events and parsing each
 * incoming text message as either a command or plain chat. Each message is then routed through the
 * caller-supplied delegates or answered directly with sendMessage. Document requests, edit-status
 * announcements, help and version listings each take their own branch, and anything else is shown
 * in the viewer and broadcast. Every received message, command or not, is then appended as an XML
 * element to the metadata stream under a lock. run blocks the owning thread while the handler is
 * alive, and sendMessage reconnects the switchboard before sending when needed.
 */
using System;
using System.Threading;
using System.IO;
using System.Xml;
using XihSolutions.DotMSN;
using XihSolutions.DotMSN.Core;


namespace ObriTro
{
	public class ConversationHandler
	{
		/// <summary>
		/// Source of the switchboard whose events drive this handler and through which replies are
		/// sent.
		/// </summary>
		Conversation convo;
		private Delegate handleTransferDelegate;
		private Delegate updateViewerDelegate;
		private Delegate broadcastDelegate;
		private Delegate statusOverrideDelegate;
		/// <summary>
		/// Log stream passed in by the caller; each received message is appended to it, and it is
		/// also the lock object for those writes.
		/// </summary>
		private FileStream metadata;
		private bool alive;
		/// <summary>
		/// Mail address of the most recent sender; it stays empty until the first message arrives.
		/// </summary>
		public string remoteAccount;
		/// <summary>
		/// Directory whose file names are listed by the VERSIONS command.
		/// </summary>
		private string revisionPath;
		/// <summary>
		/// When false, help lists only the latest, transcript and help commands.
		/// </summary>
		private bool fullVersion;
		/// <summary>
		/// The delegates are invoked by reflection, so their parameters must match exactly:
		/// handleTransferDelegate takes (sender, command string), updateViewerDelegate takes one
		/// string, broadcastDelegate takes (text, sender mail) and statusOverrideDelegate takes
		/// (sender, bool). Any of them may be null and is then skipped.
		/// </summary>
		public ConversationHandler(Conversation conversation, Delegate handleTransferDelegate, Delegate updateViewerDelegate, Delegate broadcastDelegate, Delegate statusOverrideDelegate, FileStream metadata, string revisionPath, bool fullVersion)
		{
			convo = conversation;
			convo.Switchboard.TextMessageReceived += new TextMessageReceivedEventHandler(Switchboard_TextMessageReceived);
			convo.Switchboard.ContactLeft += new ContactChangedEventHandler(Switchboard_ContactLeft);
			convo.Switchboard.SessionClosed += new EventHandler(Switchboard_SessionClosed);
			this.handleTransferDelegate = handleTransferDelegate;	
			this.updateViewerDelegate = updateViewerDelegate;
			this.broadcastDelegate = broadcastDelegate;
			this.statusOverrideDelegate = statusOverrideDelegate;
			this.metadata = metadata;	
			alive = true;
			remoteAccount = "";
			this.revisionPath = revisionPath;
			this.fullVersion = fullVersion;
		}

		private void Switchboard_ContactLeft(object sender, ContactEventArgs e)
		{
			Console.WriteLine("Contact left");
		}

		private void Switchboard_SessionClosed(object sender, EventArgs e)
		{
			Console.WriteLine("Session closed");

		}

		private void Switchboard_TextMessageReceived(object sender, TextMessageEventArgs e)
		{
			Console.WriteLine(e.Sender.Name + " says:\r\n " + e.Message.Text);
			// Recorded before any dispatch, so remoteAccount names this sender even if a later
			// step throws.
			remoteAccount = e.Sender.Mail;
			
			// Only requests a new switchboard here and does not wait; sendMessage is the path that
			// blocks until the connection is back.
			if (!convo.SwitchboardProcessor.Connected)
			{
				convo.Messenger.Nameserver.RequestSwitchboard(
					convo.Switchboard, this);
			}
			
			// Prefixes are matched on the upper-cased text, so case never matters; the exact
			// commands below also ignore trailing whitespace, so "get latest  " still matches GET
			// LATEST.
			if(e.Message.Text.ToUpper().StartsWith("GET")
				|| e.Message.Text.ToUpper().StartsWith("REQUEST"))
			{
				// Default kept when parsing below fails: "GET" alone throws on words[1], the
				// exception is caught, and the request is still sent as LATEST.
				string command = "LATEST";
				if(e.Message.Text.ToUpper().TrimEnd() == "GET LATEST")
				{
					command = "LATEST";
				}
				else if(e.Message.Text.ToUpper().TrimEnd() == "GET TRANSCRIPT")
				{
					command = "TRANSCRIPT";
				}
				else if(e.Message.Text.ToUpper().TrimEnd() == "GET ORIGINAL")
				{
					command = "ORIGINAL";
				}
				else if(e.Message.Text.ToUpper().TrimEnd() == "GET WORKING")
				{
					command = "WORKING";
				}
				else if(e.Message.Text.ToUpper().TrimEnd() == "REQUEST CONTROL")
				{
					command = "CONTROL";
				}
				else
				{//assume revision	
					// Any other form passes its second space-separated word on as the command, or the
					// third after REVISION. For example, "get 3" and "GET REVISION 3" both give "3".
					try
					{
						string[] words = e.Message.Text.Trim().ToUpper().Split(' ');
						command = words[words[1] == "REVISION" ? 2 : 1];
						
						
					}
					catch(Exception ex)
					{
						Console.WriteLine(ex.Message);
						
					}
				}
				
				
				// Exceptions from the invoked handler arrive wrapped by reflection; they are
				// logged and do not stop the metadata write at the end.
				try
				{
					if(handleTransferDelegate != null)
						handleTransferDelegate.Method.Invoke(handleTransferDelegate.Target, 
							new object[2]{e.Sender, command});
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
			else if(e.Message.Text.ToUpper().TrimEnd() == "ANNOUNCE EDITING")
			{
				try
				{
					// true marks the sender as editing; the EDIT DONE branch below passes false.
					if(statusOverrideDelegate != null)
						statusOverrideDelegate.Method.Invoke(statusOverrideDelegate.Target, 
							new object[2]{e.Sender, true});
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
			else if(e.Message.Text.ToUpper().TrimEnd() == "ANNOUNCE EDIT DONE")
			{
				try
				{
					if(statusOverrideDelegate != null)
						statusOverrideDelegate.Method.Invoke(statusOverrideDelegate.Target, 
							new object[2]{e.Sender, false});
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
			else if(e.Message.Text.ToUpper().TrimEnd() == "?" 
				|| e.Message.Text.ToUpper().TrimEnd() == "HELP")
			{
				// The same text is shown in the viewer as the local side's reply, prefixed "me:",
				// and is also sent back to the sender.
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append("Supported Commands:\r\n");
				sb.Append("GET LATEST -- The latest copy of the document will be sent to you\r\n");
				if(fullVersion)
				{
					sb.Append("GET ORIGINAL -- Gets a copy of the original document (Version #1) \r\n");
					sb.Append("GET REVISION # -- Gets a copy of the revision that was specified in the # position\r\n");
					sb.Append("GET WORKING -- Retrieves a copy of the working copy\r\n");
					sb.Append("VERSIONS -- Retrieves a list of the document versions\r\n");
					sb.Append("REQUEST CONTROL -- Sends a light version of Artifact Buddy that allows the receiver's editing activities to be displayed\r\n");
					sb.Append("ANNOUNCE EDITING -- Forces an update to the artifact's status to indicate that you're editing the document\r\n");
					sb.Append("ANNOUNCE EDIT DONE -- Update artifact's status to indicate that you're finished editing the document\r\n");
				}
				sb.Append("GET TRANSCRIPT -- Gets a copy of the logs from Artifact Buddy\r\n");
				sb.Append("?/HELP -- Displays this message");
				if(updateViewerDelegate != null)
				{
					updateViewerDelegate.Method.Invoke(updateViewerDelegate.Target, 
						new object[1] {e.Sender.Name + " says:\r\n   " + e.Message.Text});
					updateViewerDelegate.Method.Invoke(updateViewerDelegate.Target, 
						new object[1] {"me:" + sb.ToString()});
				}
				sendMessage(sb.ToString());
			}
			else if(e.Message.Text.ToUpper().StartsWith("VERSIONS"))
			{
				
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append("The Versions are: \r\n");
				DirectoryInfo dir = new DirectoryInfo(revisionPath);
				foreach (FileInfo file in dir.GetFiles()){
					// The version label is the part of the file name before the first hyphen:
					// "4-notes.txt" gives "4", and a name with no hyphen is listed whole.
					string vers = file.Name.Split('-')[0];
					sb.Append(vers+"\r\n");
				}
				if(updateViewerDelegate != null)
				{
					updateViewerDelegate.Method.Invoke(updateViewerDelegate.Target, 
						new object[1] {e.Sender.Name + " says:\r\n   " + e.Message.Text});
					updateViewerDelegate.Method.Invoke(updateViewerDelegate.Target, 
						new object[1] {"me:" + sb.ToString()});
				
				}			
				sendMessage(sb.ToString());
			}
			else
			{
				// Plain chat is shown in the viewer and handed to the broadcast delegate together
				// with the sender's mail address.
				if(updateViewerDelegate != null)
					updateViewerDelegate.Method.Invoke(updateViewerDelegate.Target, 
						new object[1] {e.Sender.Name + " says:\r\n   " + e.Message.Text});
				if(broadcastDelegate != null)
					broadcastDelegate.Method.Invoke(broadcastDelegate.Target, 
						new object[2] {e.Sender.Name + " says:\r\n   " + e.Message.Text, e.Sender.Mail});
			}

			// write to meta data
			lock(metadata)
			{
				// Appends one message element with sender, local time and text at the stream's
				// current position; the writer is flushed but not closed, so the stream stays open
				// for the next message.
				XmlTextWriter xtw = new XmlTextWriter(metadata, null);
		
				xtw.Formatting = Formatting.Indented;

				xtw.WriteStartElement("message");
				xtw.WriteStartElement("sender");
				xtw.WriteString(e.Sender.Name);
				xtw.WriteEndElement();
				xtw.WriteStartElement("date");
				// Local time in a fixed year-first format, so entries sort as text.
				xtw.WriteString(System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
				xtw.WriteEndElement();
				xtw.WriteStartElement("text");
				xtw.WriteString(e.Message.Text);
				xtw.WriteEndElement();
				xtw.WriteEndElement();
				

				xtw.Flush();
			}
		}

		public void run()
		{
			// Blocks the calling thread, waking once a minute to recheck alive.
			while(alive){Thread.Sleep(60000);}
		}

		public void sendMessage(string message)
		{
			// If the switchboard is disconnected, requests a new one and polls every 20 ms until
			// it reports connected, so the send below goes over a live session.
			if (!convo.SwitchboardProcessor.Connected)
			{
				convo.Messenger.Nameserver.RequestSwitchboard(
					convo.Switchboard, this);
				while (!convo.SwitchboardProcessor.Connected)
				{
					System.Threading.Thread.Sleep(20);
				}
			}

			TextMessage textMessage = new TextMessage(message);	
			// A failed send is only written to the console; the caller gets no error.
			try
			{
				convo.Switchboard.SendTextMessage(textMessage);
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}
	}
}
