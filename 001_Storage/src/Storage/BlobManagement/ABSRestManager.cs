/*
 * Talks to Azure Blob Storage over its REST interface to delete, download, inspect, list and
 * upload blobs. It builds on the request-creation and Retry helpers of AzureBlobConnectionREST.
 * Overloads that take only a blob name check ABSDefaultContainer and forward to the overload that
 * takes a container. Each network call runs inside AzureBlobConnectionREST.Retry; on a
 * WebException the response body is appended to the shared LastExceptionText, traced, and rethrown
 * wrapped. Uploads over 67108864 characters or bytes (64 Mi), and every file upload, go through
 * PutBlobBlocked, which sends 4 MiB blocks and then commits them as a block list. Smaller uploads
 * go into a state object whose Upload method runs under Retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Storage.BlobManagement
{
	public partial class ABSRestManager : AzureBlobConnectionREST
	{
		/// <summary>
		/// Builds the manager from a SAS URI, which is handed to the base connection.
		/// </summary>
		public ABSRestManager(Uri inSASUri) : base(inSASUri)
		{
		}

		/// <summary>
		/// Builds the manager from an account name and key, which are handed to the base
		/// connection.
		/// </summary>
		public ABSRestManager(string inABSAccountName, string inABSAccountKey) : base(inABSAccountName, inABSAccountKey)
		{
		}

		/// <summary>
		/// Forwards to the container overload with ABSDefaultContainer; a null, empty or whitespace
		/// default throws ArgumentOutOfRangeException before any request is made. The other
		/// blob-only overloads below follow the same pattern.
		/// </summary>
		public bool DeleteBlob(string blob)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"DeleteBlob(string container, string blob)\" to directly provide the container.");
			}
			return this.DeleteBlob(base.ABSDefaultContainer, blob);
		}

		/// <summary>
		/// Sends a DELETE for container/blob; the delegate yields true once the service answers
		/// without an error. LastExceptionText is cleared first so it holds only error bodies from
		/// this call's attempts.
		/// </summary>
		public bool DeleteBlob(string container, string blob)
		{
			base.LastExceptionText = string.Empty;
			return AzureBlobConnectionREST.Retry<bool>(delegate()
			{
				bool flag = false;
				try
				{
					base.Trace("BlobWrapper::DeleteFile", container + "/" + blob);
					// HttpWebRequest.GetResponse throws WebException for error statuses such as
					// 404, so reaching this point means the delete was accepted; closing the
					// response frees the connection.
					HttpWebResponse httpWebResponse = base.CreateRestRequest("DELETE", container + "/" + blob, null, null, string.Empty, string.Empty).GetResponse() as HttpWebResponse;
					if (httpWebResponse != null)
					{
						httpWebResponse.Close();
					}
					flag = true;
				}
				catch (WebException ex)
				{
					string text;
					// The error response is read in full and appended with +=, so the bodies from
					// several attempts inside Retry pile up in the same string.
					using (WebResponse response = ex.Response)
					{
						HttpWebResponse httpWebResponse = (HttpWebResponse)response;
						using (Stream responseStream = response.GetResponseStream())
						{
							using (StreamReader streamReader = new StreamReader(responseStream))
							{
								text = streamReader.ReadToEnd();
								base.LastExceptionText += text;
								base.Trace("BlobWrapper::DeleteFile", "WebException: " + base.LastExceptionText);
							}
						}
					}
					// Rethrown as a plain Exception whose message is the service's error body,
					// with the WebException kept as the inner exception.
					throw new Exception(text, ex);
				}
				return flag;
			});
		}

		public byte[] GetBlob(string blob)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"GetBlob(string container, string blob)\" to directly provide the container.");
			}
			return this.GetBlob(base.ABSDefaultContainer, blob);
		}

		/// <summary>
		/// Downloads container/blob into a byte array. Each run of the delegate sends a new GET, so
		/// if Retry runs it again the download starts over from the first byte. The opening trace
		/// is written once, outside Retry.
		/// </summary>
		public byte[] GetBlob(string container, string blob)
		{
			base.LastExceptionText = string.Empty;
			base.Trace("ABSRestManager::GetBlob", container + "/" + blob);
			return AzureBlobConnectionREST.Retry<byte[]>(delegate()
			{
				string text = null;
				byte[] blobBytes;
				try
				{
					base.Trace("ABSRestManager::GetBlob", "Start Request");
					Stream responseStream = (base.CreateRestRequest("GET", container + "/" + blob, null, null, string.Empty, string.Empty).GetResponse() as HttpWebResponse).GetResponseStream();
					// The body is copied in 16 KiB pieces into memory. The result holds the whole
					// blob, so its size is bounded only by available memory. Closing the response
					// stream releases the connection.
					byte[] buffer = new byte[16384];
					base.Trace("ABSRestManager::GetBlob", "Start Reading Data");
					using (responseStream)
					using (MemoryStream memoryStream = new MemoryStream())
					{
						int count;
						while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							memoryStream.Write(buffer, 0, count);
						}
						base.Trace("ABSRestManager::GetBlob", "Finished Reading " + memoryStream.Length + " bytes");
						// ToArray copies only the bytes written, so the result is exactly the
						// blob's length; for example, a 40000-byte blob can arrive as reads of
						// 16384, 16384 and 7232 bytes.
						blobBytes = memoryStream.ToArray();
					}
				}
				catch (WebException ex)
				{
					using (WebResponse response = ex.Response)
					{
						HttpWebResponse httpWebResponse = (HttpWebResponse)response;
						using (Stream responseStream = response.GetResponseStream())
						{
							using (StreamReader streamReader = new StreamReader(responseStream))
							{
								text = streamReader.ReadToEnd();
								base.LastExceptionText += text;
								base.Trace("ABSRestManager::GetBlob", "WebException: " + base.LastExceptionText);
							}
						}
					}
					// Same wrapping as in DeleteBlob: the error body becomes the exception
					// message.
					throw new Exception(text, ex);
				}
				return blobBytes;
			});
		}

		public SortedList<string, string> GetBlobProperties(string blob)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"GetBlobProperties(string container, string blob)\" to directly provide the container.");
			}
			return this.GetBlobProperties(base.ABSDefaultContainer, blob);
		}

		/// <summary>
		/// Issues a HEAD and returns every response header as a name/value pair, sorted by name. A
		/// missing blob yields an empty list instead of an error, which BlobExists and UploadFile
		/// rely on.
		/// </summary>
		public SortedList<string, string> GetBlobProperties(string container, string blob)
		{
			return AzureBlobConnectionREST.Retry<SortedList<string, string>>(delegate()
			{
				SortedList<string, string> sortedList = new SortedList<string, string>();
				string text = null;
				try
				{
					HttpWebResponse httpWebResponse = this.CreateRestRequest("HEAD", container + "/" + blob, null, null, string.Empty, string.Empty).GetResponse() as HttpWebResponse;
					if (httpWebResponse != null)
					{
						httpWebResponse.Close();
						// Only a 200 answer fills the list; callers read an empty list as meaning
						// the blob does not exist.
						if (httpWebResponse.StatusCode == HttpStatusCode.OK && httpWebResponse.Headers != null)
						{
							for (int i = 0; i < httpWebResponse.Headers.Count; i++)
							{
								sortedList.Add(httpWebResponse.Headers.Keys[i], httpWebResponse.Headers[i]);
							}
						}
					}
				}
				catch (WebException ex)
				{
					using (WebResponse response = ex.Response)
					{
						// A 404 is answered with an empty list returned from the delegate, so no
						// exception reaches Retry.
						if (((HttpWebResponse)response).StatusCode == HttpStatusCode.NotFound)
						{
							return new SortedList<string, string>();
						}
						using (Stream responseStream = response.GetResponseStream())
						{
							using (StreamReader streamReader = new StreamReader(responseStream))
							{
								text = streamReader.ReadToEnd();
								this.LastExceptionText += text;
								this.Trace("ABSRestManager::GetBlobProperties", "WebException: " + text);
							}
						}
					}
					// Other errors become a BlobException whose message is the error body, or the
					// WebException's own message when the body is blank.
					throw new BlobException(string.IsNullOrWhiteSpace(text) ? ex.Message : text, ex)
					{
						BlobOperation = "ABSRestManager::GetBlobProperties"
					};
				}
				return sortedList;
			});
		}

		/// <summary>
		/// Lists the blobs and virtual folders directly under inParentFolder, or everything beneath
		/// it when inRecursive is true, mapped to BlobItem. A null container means
		/// ABSDefaultContainer; the check above throws only when both are blank.
		/// </summary>
		public List<BlobItem> GetFilesAndFolders(string container = null, string inParentFolder = null, bool inRecursive = false)
		{
			if (string.IsNullOrWhiteSpace(container) && string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"GetFilesAndFolders(string container, bool inRecursive= false)\" to directly provide the container.");
			}
			// With '/' as delimiter the service folds names below the next slash into BlobPrefix
			// entries, which become folder items. An empty delimiter is left out of the query, so
			// the listing is flat.
			string inDelimiter = "/";
			if (inRecursive)
			{
				inDelimiter = string.Empty;
			}
			// A trailing slash is added so that 'docs' matches 'docs/a.txt' but not 'docs2/b.txt'.
			if (!string.IsNullOrEmpty(inParentFolder) && !inParentFolder.EndsWith("/"))
			{
				inParentFolder += "/";
			}
			// The selector delegate is built once from SelectorCache.Instance and kept in a static
			// field that later calls reuse.
			return this.EnumerateContainer<BlobItem>((container == null) ? base.ABSDefaultContainer : container, inParentFolder, inDelimiter, null, SelectorCache.BlobItemSelector ?? (SelectorCache.BlobItemSelector = SelectorCache.Instance.ToBlobItem));
		}

		/// <summary>
		/// Lists ABSDefaultContainer with blob as name prefix and '/' as delimiter, with no filter
		/// and no selector, so only a string T receives element text.
		/// </summary>
		public List<T> EnumerateContainer<T>(string blob)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"EnumerateContainer(string container, string blob)\" to directly provide the container.");
			}
			return this.EnumerateContainer<T>(base.ABSDefaultContainer, blob, "/", null, null);
		}

		/// <summary>
		/// Sends one List Blobs request for the container, parses the XML answer and turns each
		/// Blob element, then each BlobPrefix element, into a T. inBlobNodeFilter chooses which
		/// elements are kept, and inBlobNodeResultSelector maps them. No continuation marker is
		/// sent or read, so the list holds only what that single response carries.
		/// </summary>
		public List<T> EnumerateContainer<T>(string container, string inPrefix, string inDelimiter = "/", Func<XElement, bool> inBlobNodeFilter = null, Func<XElement, T> inBlobNodeResultSelector = null)
		{
			// results is filled inside the retried delegate and returned after Retry finishes; the
			// bool that Retry returns is not used.
			List<T> results = new List<T>();
			base.LastExceptionText = string.Empty;
			AzureBlobConnectionREST.Retry<bool>(delegate()
			{
				bool result = false;
				string text = null;
				try
				{
					// For example, container 'c', prefix 'a b/' and delimiter '/' give
					// 'c?restype=container&comp=list&prefix=a%20b%2F&delimiter=/'.
					Stream responseStream = (this.CreateRestRequest("GET", string.Concat(new string[]
					{
						container,
						"?restype=container&comp=list",
						string.IsNullOrEmpty(inPrefix) ? string.Empty : string.Format("&prefix={0}", Uri.EscapeDataString(inPrefix)),
						string.IsNullOrEmpty(inDelimiter) ? string.Empty : string.Format("&delimiter={0}", Uri.EscapeUriString(inDelimiter))
					}), null, null, string.Empty, string.Empty).GetResponse() as HttpWebResponse).GetResponseStream();
					byte[] buffer = new byte[16384];
					this.Trace("ABSRestManager::EnumerateContainer", "Start Reading Data");
					// Closing the response stream releases the connection.
					using (responseStream)
					using (MemoryStream memoryStream = new MemoryStream())
					{
						int count;
						while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							memoryStream.Write(buffer, 0, count);
						}
						this.Trace("ABSRestManager::EnumerateContainer", "Finished Reading " + memoryStream.Length + " bytes");
						// Checks whether the body begins with the UTF-8 byte order mark by
						// comparing the first bytes of the stream's buffer with
						// Encoding.UTF8.GetPreamble(). Any mismatching byte clears the flag.
						int position = 0;
						bool startsWithPreamble = true;
						byte[] preamble = Encoding.UTF8.GetPreamble();
						for (int i = 0; i < preamble.Length; i++)
						{
							byte b = preamble[i];
							if (b != memoryStream.GetBuffer()[position])
							{
								startsWithPreamble = false;
							}
							position++;
						}
						// Parsing starts just past the mark when it is present, otherwise at 0.
						// Either way this resets the position that the copy loop left at the end
						// of the stream.
						if (startsWithPreamble)
						{
							memoryStream.Position = Encoding.UTF8.GetPreamble().Length;
						}
						else
						{
							memoryStream.Position = 0L;
						}
						// The whole listing is parsed in memory; Descendants matches the element
						// names without a namespace.
						XDocument xdocument = XDocument.Load(memoryStream, LoadOptions.None);
						// The filter is applied to Blob and BlobPrefix elements alike, and a null
						// filter keeps everything. Blob entries are added before BlobPrefix
						// entries, so files come first in the result, each group in document
						// order.
						foreach (XElement xelement in (from b in xdocument.Descendants("Blob")
						where inBlobNodeFilter?.Invoke(b) ?? true
						select b).ToArray<XElement>())
						{
							// XElement.Value joins the text of all descendants. For a Blob element
							// that is its name run together with its property values; for a
							// BlobPrefix, whose only child is Name, it is the prefix itself.
							object value = xelement.Value;
							T item = default(T);
							if (typeof(T) == typeof(string))
							{
								item = (T)value;
							}
							// When a selector is given, it replaces the string value for any T.
							if (inBlobNodeResultSelector != null)
							{
								item = inBlobNodeResultSelector(xelement);
							}
							// Null results are skipped, so a selector can drop an element by
							// returning null.
							if (item != null)
							{
								results.Add(item);
							}
						}
						foreach (XElement prefixElement in (from b in xdocument.Descendants("BlobPrefix")
						where inBlobNodeFilter?.Invoke(b) ?? true
						select b).ToArray<XElement>())
						{
							object prefixValue = prefixElement.Value;
							T prefixItem = default(T);
							if (typeof(T) == typeof(string))
							{
								prefixItem = (T)prefixValue;
							}
							if (inBlobNodeResultSelector != null)
							{
								prefixItem = inBlobNodeResultSelector(prefixElement);
							}
							if (prefixItem != null)
							{
								results.Add(prefixItem);
							}
						}
					}
					result = true;
				}
				catch (WebException ex)
				{
					using (WebResponse response = ex.Response)
					{
						HttpWebResponse httpWebResponse = (HttpWebResponse)response;
						using (Stream responseStream = response.GetResponseStream())
						{
							using (StreamReader streamReader = new StreamReader(responseStream))
							{
								text = streamReader.ReadToEnd();
								this.LastExceptionText += text;
								this.Trace("ABSRestManager::EnumerateContainer", "WebException: " + this.LastExceptionText);
							}
						}
					}
					throw new BlobException(string.IsNullOrWhiteSpace(text) ? ex.Message : text, ex)
					{
						BlobOperation = "ABSRestManager::EnumerateContainer"
					};
				}
				catch (Exception ex)
				{
					throw ex;
				}
				return result;
			});
			return results;
		}

		public bool PutBlob(string blob, string content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"PutBlob(string container, string blob, string content, out outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)\" to directly provide the container.");
			}
			return this.PutBlob(base.ABSDefaultContainer, blob, content, out outBlobAddress, inContentType, metadataList, headers);
		}

		/// <summary>
		/// Uploads a string. Above 67108864 characters the text is treated as base64: it is decoded
		/// and sent in blocks. The check counts characters, so base64 text just over that length
		/// decodes to about 48 MiB. Otherwise the arguments travel in a PutBlobState whose Upload
		/// runs under Retry.
		/// </summary>
		public bool PutBlob(string container, string blob, string content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			PutBlobState state = new PutBlobState();
			state.headers = headers;
			state.metadataList = metadataList;
			state.owner = this;
			state.container = container;
			state.blob = blob;
			state.content = content;
			state.contentType = inContentType;
			if (content.Length > 67108864)
			{
				return this.PutBlobBlocked(container, blob, new MemoryStream(Convert.FromBase64String(content)), out outBlobAddress, inContentType, metadataList, headers);
			}
			base.LastExceptionText = string.Empty;
			// blobAddress starts as the text 'NULL' and is read back after Retry, so that text is
			// what the caller receives if nothing assigns it.
			state.blobAddress = "NULL";
			bool flag = AzureBlobConnectionREST.Retry<bool>(state.Upload);
			outBlobAddress = state.blobAddress.TrimToLength(1024);
			return flag;
		}

		public bool PutBlob(string blob, StringBuilder content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"PutBlob(string container, string blob, StringBuilder content, out outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)\" to directly provide the container.");
			}
			return this.PutBlob(base.ABSDefaultContainer, blob, content, out outBlobAddress, inContentType, metadataList, headers);
		}

		/// <summary>
		/// Same flow for a StringBuilder. Above 67108864 characters the text is UTF-8 encoded and
		/// uploaded in blocks; otherwise a PutStringBuilderState carries it to Upload.
		/// </summary>
		public bool PutBlob(string container, string blob, StringBuilder content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			PutStringBuilderState state = new PutStringBuilderState();
			state.metadataList = metadataList;
			state.headers = headers;
			state.owner = this;
			state.container = container;
			state.blob = blob;
			state.content = content;
			state.contentType = inContentType;
			if (content.Length > 67108864)
			{
				return this.PutBlobBlocked(container, blob, new MemoryStream(Encoding.UTF8.GetBytes(content.ToString())), out outBlobAddress, inContentType, metadataList, headers);
			}
			base.LastExceptionText = string.Empty;
			state.blobAddress = "NULL";
			bool flag = AzureBlobConnectionREST.Retry<bool>(state.Upload);
			outBlobAddress = state.blobAddress.TrimToLength(1024);
			return flag;
		}

		public bool PutBlob(string blob, ref string content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"PutBlob(string container, string blob, ref string content, out outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)\" to directly provide the container.");
			}
			return this.PutBlob(base.ABSDefaultContainer, blob, ref content, out outBlobAddress, inContentType, metadataList, headers);
		}

		/// <summary>
		/// Same flow for a string passed by ref, with the large case UTF-8 encoded. The content is
		/// stored into the state only after the size check, so the blocked path never sets
		/// PutStringState.content.
		/// </summary>
		public bool PutBlob(string container, string blob, ref string content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			PutStringState state = new PutStringState();
			state.metadataList = metadataList;
			state.headers = headers;
			state.owner = this;
			state.container = container;
			state.blob = blob;
			state.contentType = inContentType;
			if (content.Length > 67108864)
			{
				return this.PutBlobBlocked(container, blob, new MemoryStream(Encoding.UTF8.GetBytes(content)), out outBlobAddress, inContentType, metadataList, headers);
			}
			base.LastExceptionText = string.Empty;
			state.blobAddress = "NULL";
			state.content = content;
			bool flag = AzureBlobConnectionREST.Retry<bool>(state.Upload);
			outBlobAddress = state.blobAddress.TrimToLength(1024);
			return flag;
		}

		public bool BlobExists(string inContainerRelativeBlobName)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"BlobExists(string container, string inContainerRelativeBlobName)\" to directly provide the container.");
			}
			return this.BlobExists(base.ABSDefaultContainer, inContainerRelativeBlobName);
		}

		/// <summary>
		/// True when the HEAD request returned any headers. A 404 yields an empty list and
		/// therefore false, while other errors throw BlobException.
		/// </summary>
		public bool BlobExists(string container, string inContainerRelativeBlobName)
		{
			return this.GetBlobProperties(container, inContainerRelativeBlobName).Count > 0;
		}

		public bool UploadFile(string inFileName, out string outBlobAddress, string inContentType = null, string inOptionalBlobFileName = null, bool overWrite = false, SortedList<string, string> metadataList = null, long maxUploadSize = 536870912L)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"UploadFile(string container, string inFileName, out string outBlobAddress, string inContentType = null, string inOptionalBlobFileName = null, bool overWrite = false, SortedList<string, string> metadataList = null, long maxUploadSize = 536870912L)\" to directly provide the container.");
			}
			return this.UploadFile(base.ABSDefaultContainer, inFileName, out outBlobAddress, inContentType, inOptionalBlobFileName, overWrite, metadataList, maxUploadSize);
		}

		/// <summary>
		/// Finds an unused blob name by inserting inSeedPattern before the extension and raising
		/// seed until no listed name matches. Example: with 'report.pdf' and 'report (1).pdf'
		/// present, 'report.pdf' becomes 'report (2).pdf'. A null container means
		/// ABSDefaultContainer.
		/// </summary>
		public string GetNextAvailableFileName(string container, string inBlobFileName, string inSeedPattern = " ({0})", long seed = 1L)
		{
			string blobFileName = inBlobFileName;
			string extension = string.Empty;
			// The name is split only when the last dot is not the first character, so '.env' keeps
			// its whole name and gets no extension.
			int dotIndex = blobFileName.LastIndexOf('.');
			if (dotIndex > 0)
			{
				blobFileName = inBlobFileName.Substring(0, dotIndex);
				extension = inBlobFileName.Substring(dotIndex);
			}
			List<BlobFile> list = this.EnumerateContainer<BlobFile>((container == null) ? base.ABSDefaultContainer : container, blobFileName, "/", null, SelectorCache.BlobFileSelector ?? (SelectorCache.BlobFileSelector = SelectorCache.Instance.ToBlobFile));
			// With no blob starting with the base name, the input is returned unchanged. Any hit,
			// even one that merely shares the prefix such as 'report-old.txt', leads to a numbered
			// name.
			if (list == null || list.Count == 0)
			{
				return inBlobFileName;
			}
			// Each candidate is compared with every listed ItemId, ignoring case under the current
			// culture; each taken number costs one more pass over the list.
			while (list.Where((BlobFile s) => s.ItemId.Equals(blobFileName + string.Format(inSeedPattern, seed) + extension, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault<BlobFile>() != null)
			{
				seed++;
			}
			return blobFileName + string.Format(inSeedPattern, seed) + extension;
		}

		/// <summary>
		/// Uploads a local file, read fully into memory, through PutBlobBlocked whatever its size
		/// and with no extra headers. The file must exist and be no larger than maxUploadSize,
		/// 536870912 bytes (512 MiB) by default; otherwise ArgumentException is thrown before any
		/// request.
		/// </summary>
		public bool UploadFile(string container, string inFileName, out string outBlobAddress, string inContentType = null, string inOptionalBlobFileName = null, bool overWrite = false, SortedList<string, string> metadataList = null, long maxUploadSize = 536870912L)
		{
			FileInfo fileInfo = new FileInfo(inFileName);
			outBlobAddress = string.Empty;
			if (!fileInfo.Exists)
			{
				throw new ArgumentException("File: " + inFileName + " does not exist.", "inFileName");
			}
			if (fileInfo.Length > maxUploadSize)
			{
				throw new ArgumentException(string.Format("File is too big ({0} bytes), the max. allowed size is {2} bytes.", fileInfo.Length, inFileName, maxUploadSize), "inFileName");
			}
			// Without a target name, the file's name without its directory is used; for example,
			// data/a.csv becomes a.csv.
			if (string.IsNullOrWhiteSpace(inOptionalBlobFileName))
			{
				inOptionalBlobFileName = fileInfo.Name;
			}
			// Unless overWrite is set, a blob whose HEAD returns headers stops the upload with a
			// BlobAlreadyExistsException that carries those properties.
			if (!overWrite)
			{
				SortedList<string, string> blobProperties = this.GetBlobProperties((container == null) ? base.ABSDefaultContainer : container, inOptionalBlobFileName);
				if (blobProperties.Count > 0)
				{
					BlobAlreadyExistsException ex = new BlobAlreadyExistsException("The blob " + inOptionalBlobFileName + " already exists")
					{
						FileName = inOptionalBlobFileName
					};
					ex.SetProperties(blobProperties);
					throw ex;
				}
			}
			MemoryStream memoryStream = new MemoryStream(File.ReadAllBytes(inFileName));
			if (memoryStream.CanSeek)
			{
				memoryStream.Seek(0L, SeekOrigin.Begin);
			}
			return this.PutBlobBlocked((container == null) ? base.ABSDefaultContainer : container, inOptionalBlobFileName, memoryStream, out outBlobAddress, inContentType, metadataList, null);
		}

		public bool PutBlob(string blob, MemoryStream content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"PutBlob(string container, string blob, MemoryStream content, out outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)\" to directly provide the container.");
			}
			return this.PutBlob(base.ABSDefaultContainer, blob, content, out outBlobAddress, inContentType, metadataList, headers);
		}

		/// <summary>
		/// Uploads a MemoryStream. A total Length above 67108864 bytes, whatever the current
		/// position, goes to PutBlobBlocked; otherwise a PutStreamState hands the stream to Upload
		/// under Retry.
		/// </summary>
		public bool PutBlob(string container, string blob, MemoryStream requestBody, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			PutStreamState state = new PutStreamState();
			state.metadataList = metadataList;
			state.headers = headers;
			state.owner = this;
			state.container = container;
			state.blob = blob;
			state.requestBody = requestBody;
			state.contentType = inContentType;
			if (requestBody.Length > 67108864L)
			{
				return this.PutBlobBlocked(container, blob, requestBody, out outBlobAddress, inContentType, metadataList, headers);
			}
			base.LastExceptionText = string.Empty;
			state.blobAddress = "NULL";
			bool flag = AzureBlobConnectionREST.Retry<bool>(state.Upload);
			outBlobAddress = state.blobAddress.TrimToLength(1024);
			return flag;
		}

		public bool PutBlobBlockedVerified(string blob, MemoryStream content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"PutBlobBlockedVerified(string container, string blob, MemoryStream content, out outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)\" to directly provide the container.");
			}
			return this.PutBlobBlockedVerified(base.ABSDefaultContainer, blob, content, out outBlobAddress, inContentType, metadataList, headers);
		}

		/// <summary>
		/// Uploads with PutBlobBlocked, downloads the blob again and compares it byte for byte with
		/// content from its starting position to the end. Up to three attempts are made, each
		/// failure followed by a five-second pause. Exceptions from the upload or the download
		/// count as a failed attempt rather than propagating. After the third failure, false is
		/// returned and outBlobAddress stays null.
		/// </summary>
		public bool PutBlobBlockedVerified(string container, string blob, MemoryStream content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			long position = content.Position;
			outBlobAddress = null;
			for (int i = 0; i < 3; i++)
			{
				// The expected bytes are the slice from the current position onward; for example,
				// a 10-byte stream at position 4 gives 6 expected bytes.
				byte[] origBytes = content.ToArray();
				byte[] expectedBytes = new byte[content.Length - content.Position];
				Array.Copy(origBytes, content.Position, expectedBytes, 0L, content.Length - content.Position);
				string blobAddress = string.Empty;
				try
				{
					if (this.PutBlobBlocked((container == null) ? base.ABSDefaultContainer : container, blob, content, out blobAddress, inContentType, metadataList, headers))
					{
						byte[] downloaded = this.GetBlob((container == null) ? base.ABSDefaultContainer : container, blob);
						if (downloaded != null && ByteArrayComparer.AreEqual(downloaded, expectedBytes))
						{
							outBlobAddress = blobAddress;
							return true;
						}
					}
				}
				catch (Exception)
				{
					// An exception can leave the stream at any position, so it is moved back to
					// the start position before the next attempt.
					content.Seek(position, SeekOrigin.Begin);
				}
				// A mismatch without an exception also leaves the stream at its end; it goes back
				// too, so the next attempt compares against the same bytes.
				content.Seek(position, SeekOrigin.Begin);
				Thread.Sleep(5000);
			}
			return false;
		}

		public bool PutBlobBlocked(string blob, MemoryStream content, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			if (string.IsNullOrWhiteSpace(base.ABSDefaultContainer))
			{
				throw new ArgumentOutOfRangeException("ABSDefaultContainer cannot be empty. Use the other overload \"PutBlobBlocked(string container, string blob, MemoryStream content, out outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)\" to directly provide the container.");
			}
			return this.PutBlobBlocked(base.ABSDefaultContainer, blob, content, out outBlobAddress, inContentType, metadataList, headers);
		}

		/// <summary>
		/// Uploads the stream from its current position as a block blob. The bytes are cut into
		/// blocks of up to 4194304 bytes (4 MiB), each sent as PUT comp=block, and a final PUT
		/// comp=blocklist commits them in order. Everything runs in one delegate, so if Retry runs
		/// it again it starts from the first block with new ids. Returns true when at least one
		/// block was sent and the commit did not throw.
		/// </summary>
		public bool PutBlobBlocked(string container, string blob, MemoryStream requestBody, out string outBlobAddress, string inContentType = null, SortedList<string, string> metadataList = null, SortedList<string, string> headers = null)
		{
			base.LastExceptionText = string.Empty;
			string blobAddress = "NULL";
			// The entry position is saved outside the delegate so every run can go back to it.
			long startPosition = requestBody.Position;
			bool result = AzureBlobConnectionREST.Retry<bool>(delegate()
			{
				bool flag = false;
				string text = null;
				try
				{
					// These headers go with every block PUT: the blob type, each metadata pair as
					// x-ms-meta-<key>, and then the caller's headers, which replace any earlier
					// entry of the same name.
					SortedList<string, string> sortedList = new SortedList<string, string>();
					sortedList.Add("x-ms-blob-type", "BlockBlob");
					if (metadataList != null)
					{
						foreach (KeyValuePair<string, string> metadata in metadataList)
						{
							sortedList.Add("x-ms-meta-" + metadata.Key, metadata.Value);
						}
					}
					if (headers != null)
					{
						foreach (KeyValuePair<string, string> header in headers)
						{
							if (sortedList.ContainsKey(header.Key))
							{
								sortedList[header.Key] = header.Value;
							}
							else
							{
								sortedList.Add(header.Key, header.Value);
							}
						}
					}
					int blockSize = 4194304;
					// A new GUID for each run keeps a retried run's block ids apart from blocks
					// left behind by a failed run.
					string blockIdBase = Guid.NewGuid().ToString("N") + "-";
					// Every run starts where the first one did, so a retry sends the same bytes
					// again. A stream already read to its end is rewound so the whole body is
					// uploaded. Any other position is kept, so only the bytes after the current
					// position are sent.
					requestBody.Position = startPosition;
					if (requestBody.Position == requestBody.Length && requestBody.CanSeek)
					{
						requestBody.Seek(0L, SeekOrigin.Begin);
					}
					int blockNumber = 0;
					string format = "comp=block&blockid={0}";
					List<string> blockIds = new List<string>();
					// Each block is the smaller of the bytes remaining and blockSize. For example,
					// 10 MiB from position 0 gives blocks of 4, 4 and 2 MiB, and the loop ends
					// when nothing remains.
					int blockLength = (int)((requestBody.Length - requestBody.Position < blockSize) ? (requestBody.Length - requestBody.Position) : blockSize);
					while (blockLength > 0)
					{
						byte[] blockBytes = new byte[blockLength];
						requestBody.Read(blockBytes, 0, blockLength);
						MemoryStream blockBody = new MemoryStream(blockBytes);
						// The block number is padded to six digits so all ids of the blob have the
						// same length, which the service requires; for example '<guid>-000007'
						// before base64 encoding.
						string blockId = (blockIdBase + blockNumber.ToString().PadLeft(6, '0')).ToBase64(Encoding.UTF8, false);
						HttpWebRequest httpWebRequest = this.CreateRestRequestStringBuilder("PUT", container + "/" + blob, blockBody, sortedList, string.Empty, string.Empty, string.Format(format, blockId));
						// After the loop, blobAddress holds the address of the last block request
						// sent.
						blobAddress = httpWebRequest.Address.ToString();
						HttpWebResponse httpWebResponse = null;
						try
						{
							httpWebResponse = (httpWebRequest.GetResponse() as HttpWebResponse);
						}
						catch (Exception)
						{
							throw;
						}
						finally
						{
							if (httpWebResponse != null)
							{
								httpWebResponse.Close();
							}
						}
						blockIds.Add(blockId);
						// flag turns true only once a block has been sent, so an empty remainder
						// still commits an empty block list but returns false.
						flag = true;
						blockNumber++;
						blockLength = (int)((requestBody.Length - requestBody.Position < blockSize) ? (requestBody.Length - requestBody.Position) : blockSize);
					}
					// The committed blob gets the given content type, or 'application/' plus the
					// blob's extension. For example, 'a.pdf' gives 'application/pdf', and a name
					// without an extension gives 'application/'.
					SortedList<string, string> blockListHeaders = new SortedList<string, string>
					{
						{
							"x-ms-blob-content-type",
							inContentType ?? ("application/" + Path.GetExtension(blob).TrimStart('.'))
						}
					};
					// Each block id gets its own element, in upload order.
					StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>");
					stringBuilder.Append(string.Join("", blockIds.Select(id => "<Uncommitted>" + id + "</Uncommitted>").ToArray()));
					stringBuilder.Append("</BlockList>");
					// ASCII is enough here because block ids are base64 text.
					MemoryStream blockListBody = new MemoryStream(Encoding.ASCII.GetBytes(stringBuilder.ToString()));
					// Uncommitted entries refer to blocks staged in this run; the commit makes the
					// blob the concatenation of those blocks in list order.
					HttpWebResponse blockListResponse = this.CreateRestRequestStringBuilder("PUT", container + "/" + blob, blockListBody, blockListHeaders, string.Empty, string.Empty, "comp=blocklist").GetResponse() as HttpWebResponse;
					if (blockListResponse != null)
					{
						blockListResponse.Close();
					}
				}
				catch (WebException ex)
				{
					using (WebResponse response = ex.Response)
					{
						HttpWebResponse httpWebResponse = (HttpWebResponse)response;
						using (Stream responseStream = response.GetResponseStream())
						{
							using (StreamReader streamReader = new StreamReader(responseStream))
							{
								text = streamReader.ReadToEnd();
								this.LastExceptionText += text;
								this.Trace("WebException", "WebException: " + this.LastExceptionText);
							}
						}
					}
					// Error bodies are wrapped as in the other methods, with BlobOperation set to
					// 'WebException'.
					throw new BlobException(string.IsNullOrWhiteSpace(text) ? ex.Message : text, ex)
					{
						BlobOperation = "WebException"
					};
				}
				catch (Exception ex)
				{
					// Other exceptions are traced and rethrown with their original stack trace.
					this.Trace("Exception", "WebException: " + ex.Message);
					throw;
				}
				return flag;
			});
			outBlobAddress = blobAddress.TrimToLength(1024);
			return result;
		}

		[Serializable]
		private sealed partial class SelectorCache
		{
			/// <summary>
			/// Assigned on first use by GetFilesAndFolders and reused on later calls.
			/// </summary>
			public static Func<XElement, BlobItem> BlobItemSelector;

			/// <summary>
			/// Assigned on first use by GetNextAvailableFileName and reused on later calls.
			/// </summary>
			public static Func<XElement, BlobFile> BlobFileSelector;

			/// <summary>
			/// Supplies the ToBlobItem and ToBlobFile method groups that become the cached
			/// selectors.
			/// </summary>
			public static readonly SelectorCache Instance = new SelectorCache();
		}

		private sealed partial class PutBlobState
		{
			public SortedList<string, string> headers;

			public SortedList<string, string> metadataList;

			/// <summary>
			/// The manager that the upload runs against.
			/// </summary>
			public ABSRestManager owner;

			public string container;

			public string blob;

			/// <summary>
			/// The text to upload; this state reaches Upload only for strings of at most 67108864
			/// characters.
			/// </summary>
			public string content;

			public string contentType;

			/// <summary>
			/// Set to 'NULL' before Upload runs and read back afterwards as the reported address.
			/// </summary>
			public string blobAddress;
		}

		private sealed partial class PutStringState
		{
			public SortedList<string, string> metadataList;

			public SortedList<string, string> headers;

			public ABSRestManager owner;

			public string container;

			public string blob;

			/// <summary>
			/// Holds the string typed as object; it is set only on the small-upload path.
			/// </summary>
			public object content;

			public string contentType;

			public string blobAddress;
		}

		private sealed partial class PutStringBuilderState
		{
			public SortedList<string, string> metadataList;

			public SortedList<string, string> headers;

			public ABSRestManager owner;

			public string container;

			public string blob;

			/// <summary>
			/// The builder to upload; this state reaches Upload only when it holds at most 67108864
			/// characters.
			/// </summary>
			public StringBuilder content;

			public string contentType;

			public string blobAddress;
		}

		private sealed partial class PutStreamState
		{
			public SortedList<string, string> metadataList;

			public SortedList<string, string> headers;

			public ABSRestManager owner;

			public string container;

			public string blob;

			/// <summary>
			/// The stream handed to Upload; only streams with a Length of at most 67108864 bytes
			/// get here.
			/// </summary>
			public MemoryStream requestBody;

			public string contentType;

			public string blobAddress;
		}
	}
}
