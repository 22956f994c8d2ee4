/*
 * Keeps an account, password, file name and latest version in memory and persists them to
 * credentials.xml in the working directory. Each setter clears doesMatchFile only when its value
 * actually changes, and StoreCredentials rewrites the whole file only while that flag is false.
 * The finalizer calls StoreCredentials, so unsaved changes are written when the object is
 * collected. When a key is supplied, the password is held and stored as Base64 ciphertext from
 * Crypt, and GetPassword decrypts it on each call; with no key it is kept as plain text.
 */
using System;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObriTro
{
	public class CredentialStore
	{
		private static string CRED_FILENAME = "credentials.xml";

		private string account;
		/// <summary>
		/// Ciphertext when key is non-null, otherwise the plain password.
		/// </summary>
		private string password;
		private string filename;
		private string latestVersion;
		private string key;
		/// <summary>
		/// True only after a successful load or store with no change since; false means memory
		/// holds values the file lacks.
		/// </summary>
		private bool doesMatchFile;

		public CredentialStore(string key, bool loadInitialValues)
		{
			this.key = key;
			if (loadInitialValues)
			{
				// If loading fails, doesMatchFile keeps its default of false.
				LoadCredentials();
			}
			else
			{
				// A store not loaded from disk starts out of sync, so it is written on
				// StoreCredentials or finalization even if no setter is called.
				doesMatchFile = false;
			}
		}

		~CredentialStore()
		{
			if (!doesMatchFile)
			{
				StoreCredentials();
			}
		}

		public string GetAccount()
		{
			return account;
		}

		public void SetAccount(string value)
		{
			if (!string.Equals(value, account))
			{
				account = value;
				doesMatchFile = false;
			}
		}

		public string GetPassword()
		{
			if (password == null)
			{
				return null;
			}
			else if (key != null)
			{
				// Decrypts on every call; returns null when decryption fails, for example under a
				// different key.
				return Crypt(password, key, false);
			}
			else
			{
				return password;
			}
		}

		// Set (and encrypt) the password
		public void SetPassword(string value)
		{
			string encdata;
			if ((key != null) && (value != null))
			{
				encdata = Crypt(value, key, true);
			}
			else
			{
				encdata = value;
			}
			// Crypt derives the same key and IV from the same key string every time, so setting
			// the same password again yields identical ciphertext and does not mark the store
			// dirty.
			if (!string.Equals(encdata, password))
			{
				password = encdata;
				doesMatchFile = false;
			}
		}

		public string GetFilename()
		{
			return filename;
		}

		public void SetFilename(string value)
		{
			if (!string.Equals(value, filename))
			{
				filename = value;
				doesMatchFile = false;
			}
		}

		public string GetLatestVersion()
		{
			return latestVersion;
		}

		public void SetLatestVersion(string value)
		{
			if (!string.Equals(value, latestVersion))
			{
				latestVersion = value;
				doesMatchFile = false;
			}
		}

		public bool IsSynced()
		{
			return doesMatchFile;
		}

		public void LoadCredentials()
		{
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(CRED_FILENAME);
				// Only the first credential element is read; a file without one is rejected before
				// any field is assigned.
				XmlNodeList eleList = doc.GetElementsByTagName("credential");
				if ((eleList == null) || (eleList.Count < 1))
				{
					throw new IOException("Bad credential file format");
				}

				XmlElement credentialEle = (XmlElement)eleList.Item(0);

				// A missing child element loads as null, matching StoreCredentials, which omits
				// null fields.
				eleList = credentialEle.GetElementsByTagName("account");
				if ((eleList != null) && (eleList.Count > 0))
				{
					account = eleList[0].InnerText;
				}
				else
				{
					account = null;
				}
				
				eleList = credentialEle.GetElementsByTagName("password");
				if ((eleList != null) && (eleList.Count > 0))
				{
					password = eleList[0].InnerText;
				}
				else
				{
					password = null;
				}

				eleList = credentialEle.GetElementsByTagName("filename");
				if ((eleList != null) && (eleList.Count > 0))
				{
					filename = eleList[0].InnerText;
				}
				else
				{
					filename = null;
				}

				eleList = credentialEle.GetElementsByTagName("latestVersion");
				if ((eleList != null) && (eleList.Count > 0))
				{
					latestVersion = eleList[0].InnerText;
				}
				else
				{
					latestVersion = null;
				}

				doesMatchFile = true;
			}
			catch (Exception e)
			{
				// Any load failure, including a missing file, is only printed, and doesMatchFile
				// stays as it was.
				Console.WriteLine(e.Message);
			}
		}

		public void StoreCredentials()
		{
			if (!doesMatchFile)
			{
				try
				{
					// FileMode.Create replaces any existing file, so afterwards the file holds
					// exactly the current non-null fields.
					FileStream fs = new FileStream(CRED_FILENAME,FileMode.Create,FileAccess.ReadWrite);
					XmlTextWriter xtw = new XmlTextWriter(fs, null);
					xtw.Formatting = Formatting.Indented;
					xtw.WriteStartElement("credential");
					if (account != null)
					{
						xtw.WriteStartElement("account");
						xtw.WriteString(account);
						xtw.WriteEndElement();
					}
					if (password != null)
					{
						xtw.WriteStartElement("password");
						xtw.WriteString(password);
						xtw.WriteEndElement();
					}
					if (filename != null)
					{
						xtw.WriteStartElement("filename");
						xtw.WriteString(filename);
						xtw.WriteEndElement();
					}
					if (latestVersion != null)
					{
						xtw.WriteStartElement("latestVersion");
						xtw.WriteString(latestVersion);
						xtw.WriteEndElement();
					}
					xtw.WriteEndElement();
					xtw.Flush();
					fs.Close();
					// Set only after the write completes; on an exception the store stays dirty,
					// so a later call writes again.
					doesMatchFile = true;
				}
				catch(Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
		}

		public static string Crypt(string data, string password, bool isEncrypting)
		{
			byte[] salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

			// The key string is stretched into key material; because the salt is fixed, a given
			// key string always yields the same bytes.
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, salt);
			//Read this before you use ANY crypto algorithm, it'll help you
			//http://msdn.microsoft.com/security/securecode/columnists/harry/default.aspx?pull=/library/en-us/dncode/html/secure11282002.asp

		    // 256-bit key size for Rijndael
			//prefered way...
			//why? http://msdn.microsoft.com/library/en-us/cpref/html/frlrfsystemsecuritycryptographyrijndaelclassnewtopic.asp
			Rijndael RM = Rijndael.Create();

			//provide pseudo-random bytes of desired length as initial key to RijndaelManager
			RM.Key = pdb.GetBytes(0x20); //we want 32 bytes
			// The IV is the next 16 bytes of the same derivation, so both directions rebuild it
			// from the key string alone.
			RM.IV = pdb.GetBytes(0x10); //16 bytes; needed to use same IV when encrypting and decrypting

			ICryptoTransform transform;
			//encryptor/decryptor
			if(isEncrypting)
			{
				transform = RM.CreateEncryptor();
			}
			else
			{
				transform = RM.CreateDecryptor();
			}

			MemoryStream memoryStream = new MemoryStream();

            //wrapper to transform data via memory stream
			CryptoStream cs = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);

			byte[] dataBytes;

			if(isEncrypting) {
				// Plain text is encoded as UTF-16 and the ciphertext is returned as Base64;
				// decryption reverses both steps.
				dataBytes = Encoding.Unicode.GetBytes(data);
			}
			else
			{
				// Decoding happens outside the try, so text that is not valid Base64 throws
				// FormatException to the caller instead of returning null.
				dataBytes = Convert.FromBase64String(data);
			}

			try
			{
				cs.Write(dataBytes, 0, dataBytes.Length);
				cs.Close();

				//the memory stream holds complete results only once the CryptoStream is closed

				if(isEncrypting) {return Convert.ToBase64String(memoryStream.ToArray());}
				else {return Encoding.Unicode.GetString(memoryStream.ToArray());}
			}
			catch
			{
                //decryption failed (probably due to mismatched data key)
				return null;
			}
		}
	}
}
