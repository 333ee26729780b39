using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Storage.BlobManagement
{
	public partial class ABSRestManager
	{
		/// <summary>
		/// One PUT of a whole blob. Metadata keys get the x-ms-meta- prefix, the content type goes
		/// into x-ms-blob-content-type, and caller headers replace entries with the same key. The
		/// service's error body becomes the exception message.
		/// </summary>
		private bool PutWholeBlob(string container, string blob, string contentType, SortedList<string, string> metadataList, SortedList<string, string> headers, Func<string, SortedList<string, string>, HttpWebRequest> createRequest, out string blobAddress)
		{
			SortedList<string, string> sortedList = new SortedList<string, string>();
			if (metadataList != null)
			{
				foreach (KeyValuePair<string, string> metadata in metadataList)
				{
					sortedList.Add("x-ms-meta-" + metadata.Key, metadata.Value);
				}
			}
			if (!string.IsNullOrEmpty(contentType))
			{
				sortedList.Add("x-ms-blob-content-type", contentType);
			}
			if (headers != null)
			{
				foreach (KeyValuePair<string, string> header in headers)
				{
					sortedList[header.Key] = header.Value;
				}
			}
			string text = null;
			try
			{
				HttpWebRequest httpWebRequest = createRequest(container + "/" + blob, sortedList);
				blobAddress = httpWebRequest.Address.ToString();
				httpWebRequest.GetResponse().Close();
				return true;
			}
			catch (WebException ex)
			{
				using (WebResponse response = ex.Response)
				{
					using (Stream responseStream = response.GetResponseStream())
					{
						using (StreamReader streamReader = new StreamReader(responseStream))
						{
							text = streamReader.ReadToEnd();
							this.LastExceptionText += text;
							this.Trace("ABSRestManager::PutBlob", "WebException: " + this.LastExceptionText);
						}
					}
				}
				throw new BlobException(string.IsNullOrWhiteSpace(text) ? ex.Message : text, ex)
				{
					BlobOperation = "ABSRestManager::PutBlob"
				};
			}
		}

		private sealed partial class SelectorCache
		{
			/// <summary>
			/// Blob elements become files, BlobPrefix elements folders.
			/// </summary>
			public BlobItem ToBlobItem(XElement element)
			{
				return element.Name.LocalName == "BlobPrefix" ? (BlobItem)new BlobFolder(element) : new BlobFile(element);
			}

			/// <summary>
			/// Files only: a folder gives null, which EnumerateContainer leaves out.
			/// </summary>
			public BlobFile ToBlobFile(XElement element)
			{
				return element.Name.LocalName == "Blob" ? new BlobFile(element) : null;
			}
		}

		/// <summary>
		/// The string is sent as Base64 (CreateRestRequest decodes it).
		/// </summary>
		private sealed partial class PutBlobState
		{
			public bool Upload()
			{
				return owner.PutWholeBlob(container, blob, contentType, metadataList, headers, (resource, list) => owner.CreateRestRequest("PUT", resource, content, list), out blobAddress);
			}
		}

		private sealed partial class PutStringState
		{
			public bool Upload()
			{
				return owner.PutWholeBlob(container, blob, contentType, metadataList, headers, (resource, list) => owner.CreateRestRequestStringBuilder("PUT", resource, content, list), out blobAddress);
			}
		}

		private sealed partial class PutStringBuilderState
		{
			public bool Upload()
			{
				return owner.PutWholeBlob(container, blob, contentType, metadataList, headers, (resource, list) => owner.CreateRestRequestStringBuilder("PUT", resource, content, list), out blobAddress);
			}
		}

		private sealed partial class PutStreamState
		{
			public bool Upload()
			{
				return owner.PutWholeBlob(container, blob, contentType, metadataList, headers, (resource, list) => owner.CreateRestRequestStringBuilder("PUT", resource, requestBody, list), out blobAddress);
			}
		}
	}

	/// <summary>
	/// Byte-by-byte equality of two arrays.
	/// </summary>
	internal static class ByteArrayComparer
	{
		public static bool AreEqual(byte[] a, byte[] b)
		{
			return a.SequenceEqual(b);
		}
	}
}
