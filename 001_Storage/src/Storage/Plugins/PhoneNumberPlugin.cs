/*
 * Keeps a table of cleaned phone numbers, the phonenumber entity, in step with the phone fields of
 * other CRM records. It also offers a custom request that rebuilds or bulk-deletes rows of that
 * table. Execute hands each call to ExecutePlugin, which branches on the message: create and
 * update rebuild the target record's rows through AddNumbersFailed, assign removes them through
 * DeleteNumbers, and alvoria_ToDoManually reads an XML request out of its fetch query. The
 * request's list mode reruns AddNumbersFailed for each given record id with retries, and its
 * analyze mode builds a phonenumber query, counts it with GetCountFromFetchXml and submits a bulk
 * delete. Which fields count as phone fields comes from configuration read by GetPhoneNumberFields
 * and memoised per entity in SearchFields, and PreProcessPhoneNumber normalises each value before
 * it is stored.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using Storage.CrmDataProvider.PluginBase;
using Storage.CrmDataProvider.PerfectCoding;
using PerfectCoding = Storage.CrmDataProvider.PerfectCoding;
using System.Xml;
using System.Linq;
using Storage.Plugins.Common;

namespace Storage.Plugins
{
	/// <summary>
	/// The class has no fields of its own; all per-call state travels in the DefaultWorker passed
	/// to each method and in its Tag.
	/// </summary>
	public class PhoneNumberPlugin : IPlugin
	{
		/// <summary>
		/// Messages the plugin can be registered for.
		/// </summary>
		[Flags]
		public enum eRegisterForMessageName
		{
			/// <summary>
			/// The values are distinct powers of two, so with [Flags] several messages can be
			/// combined; for example, Create | Update gives 5.
			/// </summary>
			Create = 1,
			Delete = 2,
			Update = 4,
			Assign = 8,
			Close = 16
		};

		/// <summary>
		/// Entry point of the plugin; hands the execution over to ExecutePlugin.
		/// </summary>
		[PerfectCoding.MethodName("ExecuteCL.Execute")]
		public void Execute(IServiceProvider serviceProvider)
		{
			// ExecutePlugin is passed as a delegate together with this method's name, "Execute";
			// the worker object is not kept in a variable.
			new DefaultWorker<PluginDataTI>(serviceProvider, ExecutePlugin, System.Reflection.MethodBase.GetCurrentMethod().Name); // instance for the general framework
		}

		public void ExecutePlugin(DefaultWorker<PluginDataTI> inWP)
		{
			// Set before anything else, because the helpers read the retry counter, the dial-out
			// strings and the search-field cache from this Tag.
			inWP.Tag = new PluginDataTI(inWP);
			bool bDataMessage = false;
			try
			{
				inWP.Debugger?.Information("start");
				// Lowercased so that the message checks below ignore case; a null message name
				// gives a null msg, which matches no branch and ends as "unknown message".
				var msg = inWP.PluginManager.Context.MessageName?.ToLower();
				inWP.Debugger?.Information("msg: " + msg);

				// Custom message path. Its XML request arrives inside a fetch condition on
				// alvoria_resultxml with the value alvoria_PhoneClean, and the answer is written
				// into the first entity of the BusinessEntityCollection output. Errors on this
				// path are rethrown, whatever the mode.
				if (msg == "alvoria_ToDoManually".ToLower()) 
				{
					// The code below reads the entries "name" and "displayrequestinxaml" from this
					// dictionary, each with a found flag and, for the request, its returnXML text.
					Dictionary<string, Common.strConditions> fetchExpression = FetchAnalysis.GetConditions("alvoria_ToDoManually", false);
					FetchAnalysis.FindCondition(inWP, fetchExpression, e => e.Criteria.Conditions.Any(a => a?.AttributeName == "alvoria_resultxml" && a?.Values[0]?.ToString() == "alvoria_PhoneClean"));
					// Both conditions must be found; otherwise the request is only logged and the
					// output parameter is left untouched.
					if (fetchExpression["name"].found && fetchExpression["displayrequestinxaml"].found)
					{
						// An empty request string is skipped silently, and nothing is written to
						// the output.
						string strInXML = fetchExpression["displayrequestinxaml"].returnXML;
						inWP.Debugger?.Information("strInXML: " + strInXML);
						if (!string.IsNullOrEmpty(strInXML))
						{
							try
							{
								XmlDocument x = new XmlDocument();
								try
								{
									x.LoadXml(strInXML);
								}
								catch (Exception ex)
								{
									inWP.Debugger?.Error("Error attempting to parse XML", ex);
									throw;
								}

								// Only the first type element counts; if there is none, the null
								// node makes this line throw, and the catch at the end of this
								// block reports the failure.
								var type = x.GetElementsByTagName("type")[0].InnerText;
								if (type.Equals("list", StringComparison.OrdinalIgnoreCase))
								{
									inWP.Debugger?.Information("list");
									// A missing Entity element throws here, but the element's text
									// is not used.
									_ = x.GetElementsByTagName("Entity")[0].InnerText;
									// This text is passed to AddNumbersFailed as the entity
									// logical name for every id, so it names the entity whose
									// records are reprocessed, e.g. "contact".
									string strAttribute = x.GetElementsByTagName("Attribute")[0].InnerText;
									if (string.IsNullOrWhiteSpace(strAttribute))
									{
										throw new System.Exception("Attribute must be specified " + strAttribute);
									}

									List<Guid> lRequestedRecordIds = new List<Guid>();
									// Every child of the first param element must be a GUID; one
									// bad id aborts the whole request before any record is
									// processed.
									foreach (XmlNode xNodeId in x.GetElementsByTagName("param")[0].ChildNodes)
									{
										try
										{
											lRequestedRecordIds.Add(new Guid(xNodeId.InnerText));
										}
										catch (Exception ex)
										{
											inWP.Debugger?.Error("Error attempting to parse XML " + (xNodeId.InnerText ?? string.Empty), ex);
											throw new System.Exception("Id must be a valid GUID " + (xNodeId.InnerText ?? string.Empty), ex);
										}
									}

									inWP.Debugger?.Information("xNodeIds: " + lRequestedRecordIds.Count);

									Dictionary<Guid, string> dicErrors = new Dictionary<Guid, string>();
									for (int iNode = 0; iNode < lRequestedRecordIds.Count; iNode++)
									{
										Guid xNodeId = lRequestedRecordIds[iNode];
										Tuple<bool, string> result = null;
										// Each id gets up to RetryOnErrorCounter attempts and
										// stops at the first success. With a counter of 3,
										// failures on attempts one and two and a success on
										// attempt three leave no error for that id. With a counter
										// of 0 no attempt runs, result stays null, and the id is
										// logged as having no error.
										for (int retryOnErrorIdx = 0; retryOnErrorIdx < inWP.Tag.RetryOnErrorCounter; retryOnErrorIdx++)
										{
											try
											{
												result = AddNumbersFailed(inWP, strAttribute, xNodeId);
												if (!(result?.Item1 ?? false))
												{
													break;
												}
											}
											catch (Exception ex)
											{
												// An exception counts as a failed attempt carrying
												// its message, so it is retried like a reported
												// failure.
												result = new Tuple<bool, string>(true, ex.Message);
											}
										}

										if (result?.Item1 ?? false)
										{
											string strError = null;
											if (result != null)
											{
												strError = result.Item2;
											}

											// A duplicated id is processed once per occurrence,
											// but only the error from its first failing occurrence
											// is kept.
											if (!dicErrors.ContainsKey(xNodeId))
											{
												dicErrors.Add(xNodeId, strError);
											}
											inWP.Debugger?.Information("Error for " + xNodeId + " = " + strError);
										}
										else
										{
											inWP.Debugger?.Information("No error for " + xNodeId);
										}
									}

									inWP.Debugger?.Information("before ouput: " + dicErrors.Count);

									// Example with one failure: <alvoria_resultxml
									// type='list'><failure/><error>msg</error><listerror><error
									// id='guid'>msg</error></listerror></alvoria_resultxml>; with
									// no failures it holds only <success/>.
									string strSuccessOutputXml = "<alvoria_resultxml type='list'>";
									if (dicErrors.Count == 0)
									{
										strSuccessOutputXml += "<success/>";
									}
									else
									{
										strSuccessOutputXml += "<failure/>";
										// The top-level error shows the last failing id's message.
										// In listerror each message is an error element that
										// carries its id as an attribute.
										strSuccessOutputXml += "<error>" + General.GetXmlEncodedString(System.Security.SecurityElement.Escape(dicErrors.Last().Value), false) + "</error>";
										strSuccessOutputXml += "<listerror>";

										foreach (var item in dicErrors)
										{
											strSuccessOutputXml += "<error id='" + item.Key + "'>" + General.GetXmlEncodedString(System.Security.SecurityElement.Escape(item.Value), false) + "</error>";
										}
										strSuccessOutputXml += "</listerror>";
									}
									strSuccessOutputXml += "</alvoria_resultxml>";

									try
									{
										// A failure to write the result is only logged, so the
										// request completes without an answer in
										// alvoria_resultxml.
										inWP.PluginManager.OutputParameter<EntityCollection>("BusinessEntityCollection").Entities[0].Attributes["alvoria_resultxml"] = strSuccessOutputXml;
									}
									catch (Exception ex)
									{
										inWP.Debugger?.Error("Error attempting to write ouput parameter", ex);
									}
								}
								else if (type.ToLower() == "analyze".ToLower())
								{
									// Only the first present element among columns,
									// notexistsincallerId, and, or, filter is read, in that order;
									// the rest of the request is ignored.
									inWP.Debugger?.Information("analyze");
									// read the xml ********************************************************
									string strOutputXml = "<alvoria_resultxml type='preview'>";
									XmlNodeList xmlFILTER = x.GetElementsByTagName("filter");
									XmlNodeList xmlCOLUMNS = x.GetElementsByTagName("columns");
									XmlNodeList xmlAND = x.GetElementsByTagName("and");
									XmlNodeList xmlOR = x.GetElementsByTagName("or");
									XmlNodeList xmlnotEXISTS = x.GetElementsByTagName("notexistsincallerId");

									Dictionary<string, List<string>> dictColumns = new Dictionary<string, List<string>>();
									Dictionary<string, List<string>> dictOtherColumns = new Dictionary<string, List<string>>();
									List<string> listAnd = new List<string>();
									List<string> listOr = new List<string>();
									bool bFilter = false;
									// Each col carries an entity name in its name attribute and a
									// comma-separated list of attribute names as its text.
									if (xmlCOLUMNS != null && xmlCOLUMNS.Count > 0)
									{
										inWP.Debugger?.Information("xmlColumns != null");
										XmlNodeList xmlCols = ((XmlElement)xmlCOLUMNS[0]).GetElementsByTagName("col");
										if (xmlCols != null && xmlCols.Count > 0)
										{
											foreach (XmlNode xmlCol in xmlCols)
											{
												// A col without a name attribute throws here, and
												// names shorter than three characters are rejected.
												string strCol = (xmlCol.Attributes["name"].InnerText).Trim();
												if (string.IsNullOrWhiteSpace(strCol) || strCol.Length < 3)
												{
													throw new System.Exception("Invalid col " + strCol);
												}

												if (!string.IsNullOrWhiteSpace(xmlCol.InnerText) && xmlCol.InnerText.Length >= 3)
												{
													List<string> lstrVals = new List<string>();

													// Values are kept exactly as split, so spaces around
													// a comma stay part of the value used in the query;
													// each value must still have at least three
													// characters after trimming.
													foreach (var strVal in xmlCol.InnerText.Split(new char[] { ',' }))
													{
														if (string.IsNullOrWhiteSpace(strVal) || strVal.Trim().Length < 3)
														{
															throw new System.Exception("Invalid col value " + strVal);
														}

														lstrVals.Add(strVal);
													}

													if (lstrVals.Count == 0)
													{
														throw new System.Exception("Param must be specified " + xmlCol.InnerText);
													}

													// Dictionary.Add throws on a repeated col name, so
													// each entity may appear only once.
													dictColumns.Add(strCol, lstrVals);
												}
												else
												{
													throw new System.Exception("Param must be specified " + strCol);
												}
											}
										}
									}
									else if (xmlnotEXISTS != null && xmlnotEXISTS.Count > 0)
									{
										// Same rules as columns, except that a col with
										// usevalue="true" needs no text and selects every row of
										// that entity.
										inWP.Debugger?.Information("xmlnotEXISTS != null");
										XmlNodeList xmlCols = ((XmlElement)xmlnotEXISTS[0]).GetElementsByTagName("col");
										if (xmlCols != null && xmlCols.Count > 0)
										{
											foreach (XmlNode xmlCol in xmlCols)
											{
												string strCol = (xmlCol.Attributes["name"].InnerText).Trim();
												if (string.IsNullOrWhiteSpace(strCol) || strCol.Length < 3)
												{
													throw new System.Exception("Invalid col " + strCol);
												}

												if (xmlCol.Attributes["usevalue"] != null && xmlCol.Attributes["usevalue"].InnerText == "true")
												{
													// The empty list means "whole entity"; the query
													// builder below then adds no attribute condition for
													// it.
													dictOtherColumns.Add(strCol, new List<string>());
												}
												else if (!string.IsNullOrWhiteSpace(xmlCol.InnerText) && xmlCol.InnerText.Length >= 3)
												{
													List<string> lstrVals = new List<string>();

													foreach (var strVal in xmlCol.InnerText.Split(new char[] { ',' }))
													{
														if (string.IsNullOrWhiteSpace(strVal) || strVal.Trim().Length < 3)
														{
															throw new System.Exception("Invalid col value " + strVal);
														}

														lstrVals.Add(strVal);
													}

													if (lstrVals.Count == 0)
													{
														throw new System.Exception("Param must be specified " + xmlCol.InnerText);
													}

													dictOtherColumns.Add(strCol, lstrVals);
												}
												else
												{
													throw new System.Exception("Param must be specified " + strCol);
												}
											}
										}
									}
									else if (xmlAND != null && xmlAND.Count > 0)
									{
										inWP.Debugger?.Information("xmlAND != null");
										// Entries need at least two characters and are lowercased
										// only when the query is built; shorter or blank entries
										// are dropped without an error.
										foreach (var strVal in xmlAND[0].InnerText.Split(new char[] { ',' }))
										{
											if (!string.IsNullOrWhiteSpace(strVal) && strVal.Length >= 2)
											{
												listAnd.Add(strVal);
											}
										}
									}
									else if (xmlOR != null && xmlOR.Count > 0)
									{
										inWP.Debugger?.Information("xmlOR != null");
										foreach (var strVal in xmlOR[0].InnerText.Split(new char[] { ',' }))
										{
											if (!string.IsNullOrWhiteSpace(strVal) && strVal.Length >= 2)
											{
												listOr.Add(strVal);
											}
										}
									}
									else if (xmlFILTER != null && xmlFILTER.Count > 0)
									{
										inWP.Debugger?.Information("xmlFILTER != null");
										// Only the exact text "1" enables the filter; any other
										// value leads to the no-conditions error.
										if (xmlFILTER[0].InnerText == "1")
										{
											bFilter = true;
										}
									}

									// Set to true exactly in the branches that add a filter; it
									// gates the count, the preview and the bulk delete.
									bool bQueryHasConditions = false;

									// Whatever rows this query matches are what the bulk delete
									// below removes.
									QueryExpression query = new QueryExpression("phonenumber");

									// columns OR
									if (dictColumns.Count > 0)
									{
										inWP.Debugger?.Information("dictColumns != null " + dictColumns.ToString());
										// columns works as a keep list. A row matches if its
										// entity is not listed, or if it belongs to a listed
										// entity but its attribute is not among that entity's
										// values. Example: col name="contact" with
										// "telephone1,mobilephone" matches all non-contact rows
										// plus contact rows for any other attribute.
										FilterExpression excludeFe = new FilterExpression(LogicalOperator.Or);
										FilterExpression unlistedEntitiesFilter = excludeFe.AddFilter(LogicalOperator.And);

										foreach (var pTyped in dictColumns)
										{
											unlistedEntitiesFilter.AddCondition("entityname", ConditionOperator.NotEqual, pTyped.Key);

											var filterCallerNumber = new FilterExpression(LogicalOperator.And);
											filterCallerNumber.AddCondition("entityname", ConditionOperator.Equal, pTyped.Key);

											if (pTyped.Value.Count > 0)
											{
												foreach (string strColValue in pTyped.Value)
												{
													filterCallerNumber.AddCondition("attributename", ConditionOperator.NotEqual, strColValue);
												}
											}
											else
											{
												throw new System.Exception("no col values detected");
											}

											excludeFe.AddFilter(filterCallerNumber);
										}

										query.Criteria.AddFilter(excludeFe);
										bQueryHasConditions = true;
									}
									// other columns
									else if (dictOtherColumns.Count > 0)
									{
										inWP.Debugger?.Information("dictOtherColumns != null " + dictOtherColumns.ToString());
										// notexistsincallerId works as a delete list: a row
										// matches if its entity is listed and, unless usevalue was
										// set, its attribute is one of that entity's values.
										FilterExpression fe = new FilterExpression(LogicalOperator.Or);
										foreach (var pTyped in dictOtherColumns)
										{
											FilterExpression feInner = new FilterExpression(LogicalOperator.And);
											feInner.AddCondition("entityname", ConditionOperator.Equal, pTyped.Key);

											if (pTyped.Value.Count > 0)
											{
												FilterExpression filterCallerNumber = new FilterExpression(LogicalOperator.Or);
												foreach (string strColValue in pTyped.Value)
												{
													filterCallerNumber.AddCondition("attributename", ConditionOperator.Equal, strColValue);
												}

												feInner.AddFilter(filterCallerNumber);
											}

											fe.AddFilter(feInner);
										}

										query.Criteria.AddFilter(fe);
										bQueryHasConditions = true;
									}
									//and
									else if (listAnd.Count > 0)
									{
										inWP.Debugger?.Information("and != null " + listAnd.ToString());
										// Matches rows whose entity name equals any listed name,
										// since the conditions are joined with OR.
										FilterExpression fe = new FilterExpression(LogicalOperator.Or);
										foreach (string val in listAnd)
										{
											fe.AddCondition("entityname", ConditionOperator.Equal, val.ToLower());
										}
										query.Criteria.AddFilter(fe);
										bQueryHasConditions = true;
									}
									//or
									else if (listOr.Count > 0)
									{
										inWP.Debugger?.Information("or != null " + listOr.ToString());
										FilterExpression fe = new FilterExpression(LogicalOperator.And);
										foreach (string val in listOr)
										{
											// The NotEqual conditions are joined with AND, so the
											// query matches the rows of every entity that is not
											// listed.
											fe.AddCondition("entityname", ConditionOperator.NotEqual, val.ToLower());
										}
										query.Criteria.AddFilter(fe);
										bQueryHasConditions = true;
									}
									//filter
									else if (bFilter)
									{
										inWP.Debugger?.Information("filter selected");
										// Matches every row that has an entity name.
										query.Criteria.AddCondition("entityname", ConditionOperator.NotNull);
										bQueryHasConditions = true;
									}
									else
									{
										// Only logged; because no conditions were set, this text
										// is replaced by the fixed error further below.
										string strOutpuputXmlError = "No conditions set";
										inWP.Debugger?.Error(strOutpuputXmlError);
										strOutputXml = strOutpuputXmlError;
									}

									// run query if OK *****************************************************

									BulkDeleteResponse responseDeleteResult = null;
									// Stays -1 until the preview runs, then becomes 0 when the
									// preview found no row, or 1 when a bulk delete is to be
									// started.
									int iDeleteJobsStarted = -1;
									if (bQueryHasConditions)
									{
										inWP.Debugger?.Information("running query for fetch");
										// The query is converted to FetchXML so that it can be
										// rewritten for counting and run as a preview.
										QueryExpressionToFetchXmlRequest qetfr = new QueryExpressionToFetchXmlRequest()
										{
											Query = query
										};

										QueryExpressionToFetchXmlResponse response = null;
										try
										{
											response = (QueryExpressionToFetchXmlResponse)inWP.PluginManager.Service.Execute(qetfr);
										}
										catch (Exception ex)
										{
											inWP.Debugger?.Error("Error executing in CRM", ex);
											throw;
										}

										inWP.Debugger?.Information("PreviewResult: " + iDeleteJobsStarted);

										// The count only feeds the job name text; it does not
										// decide whether a job starts.
										int iToBeDeleted = GetCountFromFetchXml(response.FetchXml, inWP);

										string strToBeDeleted = string.Empty;

										// Example: a count of 42 gives "This preview returned 42",
										// Int32.MaxValue gives the too-many text, and a negative
										// count leaves the text empty.
										if (iToBeDeleted >= 0)
										{
											if (iToBeDeleted == Int32.MaxValue)
											{
												strToBeDeleted = "No preview available because too many records.";
											}
											else
											{
												strToBeDeleted = "This preview returned " + iToBeDeleted.ToString();
											}
										}

										ExecuteFetchRequest efr = new ExecuteFetchRequest()
										{
											FetchXml = response.FetchXml
										};

										ExecuteFetchResponse previewResponse = null;
										try
										{
											previewResponse = (ExecuteFetchResponse)inWP.PluginManager.Service.Execute(efr);
											// A bulk delete is started only when the preview
											// result contains at least one row, which is
											// recognised by a result element in the resultset.
											if (previewResponse.FetchXmlResult == "<resultset></resultset>" || !previewResponse.FetchXmlResult.Contains("<result>"))
											{
												iDeleteJobsStarted = 0;
											}
											else
											{
												iDeleteJobsStarted = 1;
											}
										}
										catch (Exception ex)
										{
											inWP.Debugger?.Error("Error executing in CRM", ex);
											throw;
										}

										inWP.Debugger?.Information("PreviewResult: " + iDeleteJobsStarted);

										// These guards run after the preview but before the bulk
										// delete, so only a phonenumber query without linked
										// entities reaches BulkDeleteRequest; a failed guard ends
										// in the catch below, which writes a failure answer.
										if (query == null)
										{
											throw new System.Exception("null query error while deleting");
										}

										// misc check
										if (query.EntityName != "phonenumber")
										{
											throw new System.Exception("wrong entity to delete " + query.EntityName);
										}

										if (query.LinkEntities != null && query.LinkEntities.Count > 0)
										{
											throw new System.Exception("Link entities not permitted for deletion");
										}

										// With an empty preview no job is started, and the answer
										// still reports success with sent='false'.
										if (iDeleteJobsStarted > 0)
										{
											// A one-time job starting now in UTC, with no
											// recurrence and no e-mail; its name embeds the
											// preview text, e.g. "Cleanup Fieldeventinstance
											// Deletion - This preview returned 42".
											var deleteRequest = new BulkDeleteRequest()
											{
												JobName = "Cleanup Fieldeventinstance Deletion - " + strToBeDeleted,
												QuerySet = new QueryExpression[] { query },
												StartDateTime = DateTime.Now.ToUniversalTime(),
												RecurrencePattern = string.Empty,
												SendEmailNotification = false,
												ToRecipients = new Guid[0],
												CCRecipients = new Guid[0],
											};

											try
											{
												inWP.Debugger?.Information("Do delete job...");
												responseDeleteResult = (BulkDeleteResponse)inWP.PluginManager.Service.Execute(deleteRequest);
												if (inWP.Debugger != null)
												{
													string strDebug = "Response: ";
													if (responseDeleteResult.ResponseName != null)
													{
														strDebug += " " + responseDeleteResult.ResponseName;
													}

													strDebug += " Job ID: " + responseDeleteResult.JobId;
													inWP.Debugger?.Information(strDebug);
												}

												// null means success and makes the answer carry the
												// job id below.
												strOutputXml = null;
											}
											catch (Exception ex)
											{
												inWP.Debugger?.Error("Error executing Delete job", ex);
												// A failed job submission is reported in the answer
												// instead of being thrown.
												strOutputXml = "Error: plugin exception executing the query for deletion" + ex.Message;
											}
										}
										else
										{
											strOutputXml = null;
										}
									}
									else
									{
										// Also reached after "No conditions set", so a request
										// without conditions always receives this text.
										strOutputXml = "Error: no conditions detected. Must have at least 1";
									}

									string strParamOut = "<alvoria_resultxml type='preview'>";

									if (strOutputXml == null)
									{
										strParamOut += "<success/>";

										// responseDeleteResult is set only when a job was
										// submitted, which is the only case where its job id is
										// written.
										if (iDeleteJobsStarted > 0)
										{
											// The responso element holds the CRM response name,
											// if any, and is closed with the delete-job element.
											strParamOut += "<delete-job sent='true' jobid='" + responseDeleteResult.JobId + "'><responso>";
											if (responseDeleteResult.ResponseName != null)
											{
												strParamOut += "<crmrespname>" + General.GetXmlEncodedString(responseDeleteResult.ResponseName, false) + "</crmrespname>";
											}
											strParamOut += "</responso></delete-job>";
										}
										else
										{
											strParamOut += "<delete-job sent='false'/>";
										}
									}
									else
									{
										strParamOut += "<failure/>";
										// The error text passes through
										// General.GetXmlEncodedString before it goes into the
										// error element.
										strParamOut += "<error>" + General.GetXmlEncodedString(strOutputXml, false) + "</error>";
									}

									strParamOut += "</alvoria_resultxml>";

									try
									{
										inWP.PluginManager.OutputParameter<EntityCollection>("BusinessEntityCollection").Entities[0].Attributes["alvoria_resultxml"] = strParamOut;
									}
									catch (Exception ex)
									{
										inWP.Debugger?.Error("Error attempting to write ouput parameter", ex);
									}
								}
								else
								{
									// Any other type value writes nothing to the output.
									inWP.Debugger?.Information("ELSE GET OUT");
								}
							}
							catch (Exception ex)
							{
								// Every failure in request handling ends here; the exception text
								// is put into alvoria_resultxml so the caller sees it, and any
								// failure to write it is ignored.
								inWP.Debugger?.Error("Could not log event to the execution log in CRM", ex);

								try
								{
									inWP.PluginManager.OutputParameter<EntityCollection>("BusinessEntityCollection").Entities[0].Attributes["alvoria_resultxml"] = "data plugin failed " + ex;
								}
								catch
								{
								}

								// The rethrown exception reaches the outer catch, where it is
								// logged; bDataMessage is false there, so the exception does not
								// leave the plugin.
								throw;
							}
						}
					}
					else
					{
						inWP.Debugger?.Information("no condition found");
					}
				}
				else if (msg == "create" || msg == "update" || msg == "assign")
				{
					// Set before any work, so every error from here on is handled by the mode
					// rules in the outer catch.
					bDataMessage = true;
					var callerNumber = inWP.PluginManager.InputParameter<Entity>("Target");
					if (callerNumber == null)
					{
						inWP.Debugger?.Information("NO TARGET");
					}

					try
					{
						// The input parameters are dumped only when a debugger exists, reading
						// each property by reflection; any exception during the dump is swallowed
						// so that logging cannot stop processing.
						if (inWP.Debugger != null)
						{
							foreach (var p in inWP.PluginManager.Context.InputParameters)
							{
								inWP.Debugger.Information("*************p************");
								inWP.Debugger?.Information($"{p.Key}: {p.Value?.GetType()}");
								if (p.Value != null)
								{
									foreach (var property in p.Value.GetType().GetProperties())
									{
										inWP.Debugger?.Information($"{property.Name}: {property.GetValue(p.Value)}");
									}
								}
								inWP.Debugger?.Information("*************p************");
							}
						}
					}
					catch
					{
					}

					// Only the logical name and id of Target are used; AddNumbers reads the phone
					// values back through the service rather than from Target's attributes.
					if (msg != "assign" && callerNumber != null)
					{
						AddNumbers(inWP, callerNumber);
					}
					else if (msg == "assign")
					{
						// For assign, Target is read as a reference and every phonenumber row of
						// that record is deleted; a missing target returns without an error.
						var callerNumberToDelete = inWP.PluginManager.InputParameter<EntityReference>("Target");
						if (callerNumberToDelete == null)
						{
							inWP.Debugger?.Information("NO TARGET FOR DELETION");
							return;
						}

						DeleteNumbers(inWP, callerNumberToDelete);
					}
				}
				else
				{
					// Unknown messages are only logged; nothing is thrown.
					inWP.Debugger?.Error("unknown message " + msg);
				}
			}
			catch (Exception ex)
			{
				inWP.Debugger?.Error(ex);

				// Only create, update and assign errors can leave the plugin; errors from the
				// custom message are logged here and go no further.
				if (bDataMessage)
				{
					inWP.Debugger?.Information("error while processing the record");
					// Mode 1 is asynchronous execution; errors in synchronous runs are logged and
					// swallowed here.
					if ((inWP?.PluginManager?.Context?.Mode ?? 0) != 1)
					{
						return;
					}

					inWP.Debugger?.Information("asynchronous execution");
					try
					{
						// Setting IgnoreAsyncErrors to "true" (any case) also swallows
						// asynchronous errors; if reading the setting throws, the error is
						// rethrown as if the setting were unset.
						if (inWP?.PluginManager?["IgnoreAsyncErrors"]?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false)
						{
							return;
						}
					}
					catch (Exception)
					{
					}

					inWP.Debugger?.Information("rethrowing exception");
					throw ex;
				}
			}
		} // End ExecutePlugin

		/// <summary>
		/// Rewrites the preview fetch as an aggregate count on phonenumberId and runs it. Existing
		/// attribute elements must be removed, because an aggregate fetch rejects plain attribute
		/// columns next to the aggregate one. It returns Int32.MaxValue when the server reports
		/// "maximum record limit exceeded", and throws on any other error.
		/// </summary>
		private int GetCountFromFetchXml(string inFetchXml, DefaultWorker<PluginDataTI> inWP)
		{
			inWP.Debugger?.Information("GetCountFromFetchXml");
			XmlDocument docIn = new XmlDocument();
			try
			{
				docIn.LoadXml(inFetchXml);
			}
			catch (Exception ex)
			{
				inWP.Debugger?.Error("Error attempting to parse XML", ex);
				throw;
			}

			try
			{
				// aggregate="true" goes on the root fetch element; any parse or rewrite failure is
				// rethrown to ExecutePlugin.
				XmlAttribute attr = docIn.CreateAttribute("aggregate");
				attr.Value = "true";

				(docIn.GetElementsByTagName("fetch")[0]).Attributes.Append(attr);

				// Removes every attribute element in the document, not only the main entity's; the
				// list is fetched again on each pass because removing a node changes it.
				while (docIn.GetElementsByTagName("attribute").Count > 0)
				{
					var node = docIn.GetElementsByTagName("attribute")[0];
					node.ParentNode.RemoveChild(node);
				}

				// The added column counts phonenumberId under the alias NumberOfRolePlayers, and
				// that alias is the element read back from the result below.
				XmlAttribute attrName = docIn.CreateAttribute("name");
				attrName.Value = "phonenumberId";

				XmlAttribute attrAggregate = docIn.CreateAttribute("aggregate");
				attrAggregate.Value = "countcolumn";

				XmlAttribute attrAlias = docIn.CreateAttribute("alias");
				attrAlias.Value = "NumberOfRolePlayers";

				XmlElement nodeTemp = docIn.CreateElement("attribute");

				nodeTemp.Attributes.Append(attrName);
				nodeTemp.Attributes.Append(attrAggregate);
				nodeTemp.Attributes.Append(attrAlias);

				((XmlElement)(docIn.GetElementsByTagName("fetch")[0])).GetElementsByTagName("entity")[0].AppendChild(nodeTemp);
			}
			catch (Exception ex)
			{
				inWP.Debugger?.Error("Error assembling new fetch for count", ex);
				throw;
			}

			var strNewFetch = docIn.OuterXml;

			inWP.Debugger?.Information("New XML " + strNewFetch);

			ExecuteFetchRequest efrOut = new ExecuteFetchRequest();
			efrOut.FetchXml = strNewFetch;

			ExecuteFetchResponse response = null;
			try
			{
				response = (ExecuteFetchResponse)inWP.PluginManager.Service.Execute(efrOut);
				inWP.Debugger?.Information("Response: " + response.FetchXmlResult);
			}
			catch (Exception ex)
			{
				// Only this message text maps to Int32.MaxValue; any other service error is
				// wrapped and thrown, which ends the analyze request.
				if (ex.Message != null && ex.Message.Contains("maximum record limit exceeded"))
				{
					inWP.Debugger?.Information("too many records to preview"); // happens when the query is STILL more than 50000
					// The caller treats Int32.MaxValue as "too many".
					return Int32.MaxValue;
				}
				else
				{
					inWP.Debugger?.Error("Error executing in CRM - NOT A MAXIMUM RECORD LIMIT ERROR ***********", ex);
					throw new System.Exception("not count limit error", ex);
				}
			}

			XmlDocument docResult = new XmlDocument();
			try
			{
				docResult.LoadXml(response.FetchXmlResult);
			}
			catch (Exception ex)
			{
				inWP.Debugger?.Error("Error attempting to parse XML ", ex);
				throw;
			}

			string strCountResult;
			try
			{
				// The count is the text of the first NumberOfRolePlayers element; if there is
				// none, this line throws and the exception is rethrown.
				strCountResult = docResult.GetElementsByTagName("NumberOfRolePlayers")[0].InnerText;
				inWP.Debugger?.Information("strCountResult " + strCountResult);
			}
			catch (Exception ex)
			{
				inWP.Debugger?.Error("Error executing in CRM", ex);
				throw;
			}

			inWP.Debugger?.Information("returning: " + strCountResult);
			// Example:
			// <resultset><result><NumberOfRolePlayers>42</NumberOfRolePlayers></result></resultset>
			// returns 42; non-numeric text makes Convert throw to the caller.
			return Convert.ToInt32(strCountResult);
		}

		/// <summary>
		/// pre process the phone number so it can be used by the comparison functions.
		/// </summary>
		[PerfectCoding.MethodName("PreProcessPhoneNumber")]
		private string PreProcessPhoneNumber(DefaultWorker<PluginDataTI> inWP, string inPhoneNumber)
		{
			inWP.Debugger?.Information(string.Empty);
			try
			{
				// check if value is empry
				if (string.IsNullOrWhiteSpace(inPhoneNumber))
				{
					inWP.Debugger?.Information("phone number is empty " + string.Empty);
					return string.Empty;
				}

				// A value that starts with a letter, such as "n/a", is returned unchanged, with no
				// characters removed.
				if (!string.IsNullOrEmpty(inPhoneNumber) && Char.IsLetter(inPhoneNumber[0]))
				{
					inWP.Debugger?.Information("phone number is empty " + string.Empty);
					return inPhoneNumber;
				}

				// remove dial out codes
				foreach (string strOptionalString in inWP.Tag.OptionalDialOutStrings)
				{
					// Dial-out strings from the Tag are removed first, in list order, wherever
					// they occur in the number, not only at its start.
					inPhoneNumber = inPhoneNumber.Replace(strOptionalString, String.Empty);
				}

				// remove the + prefix from the phone number
				inPhoneNumber = inPhoneNumber.Replace("+", String.Empty);

				// remove the - from the phone number
				inPhoneNumber = inPhoneNumber.Replace("-", string.Empty);

				// remove the space from the phone number
				inPhoneNumber = inPhoneNumber.Replace(" ", String.Empty);

				// remove parentises from the phone number
				inPhoneNumber = inPhoneNumber.Replace("(", string.Empty);
				inPhoneNumber = inPhoneNumber.Replace(")", string.Empty);

				// remove slashes from the phone number
				inPhoneNumber = inPhoneNumber.Replace("/", string.Empty);

				// remove non-breaking space
				inPhoneNumber = inPhoneNumber.Replace('\u00A0'.ToString(), string.Empty);

				// replace the leading 0 by the country code
				if (inPhoneNumber.StartsWith("0"))
				{
					// Example, assuming no dial-out string matches: "044 123/45-67" loses its
					// dash, space and slash to give "0441234567", then the leading 0 becomes 41,
					// giving "41441234567".
					inPhoneNumber = "41" + inPhoneNumber.Substring(1);
				}

				// The result can be empty when the input holds only removed characters, such as "(
				// )"; AddNumbersFailed then treats the field as empty.
				return inPhoneNumber;
			}
			catch (Exception ex)
			{
				// The exception is stored in inWP.LastException; unless the global
				// ThrowOnException is set, the partly cleaned number is returned.
				inWP.Debugger?.Error(ex);
				inWP.LastException = ex;
				if (PerfectCoding.Debugger.ThrowOnException)
					throw ex;
				inWP.Debugger?.Information("OnException : resuming execution");
				return inPhoneNumber;
			}
			finally
			{
				inWP.Debugger?.StopMemberDebugging(null);
			}
		}

		/// <summary>
		/// Turns the failure tuple from AddNumbersFailed into an exception, so create and update
		/// errors reach the outer catch in ExecutePlugin.
		/// </summary>
		private void AddNumbers(DefaultWorker<PluginDataTI> inWp, Entity inEntity)
		{
			Tuple<bool, string> result = AddNumbersFailed(inWp, inEntity.LogicalName, inEntity.Id);
			if (result.Item1)
			{
				throw new System.Exception(string.IsNullOrWhiteSpace(result.Item2) ? "Unknown error" : result.Item2);
			}
		}

		/// <summary>
		/// Memoises GetPhoneNumberFields per entity name in inWP.Tag.searchFields, so the list loop
		/// and its retries read the configuration once per entity; an empty list from a failed read
		/// is memoised as well.
		/// </summary>
		public List<string> SearchFields(DefaultWorker<PluginDataTI> inWP, string inPrimaryEntityName)
		{
			if (!inWP.Tag.searchFields.ContainsKey(inPrimaryEntityName))
			{
				inWP.Tag.searchFields.Add(inPrimaryEntityName, GetPhoneNumberFields(inWP, inPrimaryEntityName));
			}

			return inWP.Tag.searchFields[inPrimaryEntityName];
		}

		/// <summary>
		/// Returns (true, message) on failure and (false, null) on success. For each configured
		/// phone field it works on the first phonenumber row matching entity name, record id and
		/// field name: that row is updated or created when the field has a value, and deleted when
		/// the field is empty. Per-field errors are recorded and the loop moves on, so the message
		/// is that of the last failing field.
		/// </summary>
		public Tuple<bool, string> AddNumbersFailed(DefaultWorker<PluginDataTI> inWP, string inPrimaryEntityName, Guid inPrimaryEntityId)
		{
			IDebugger Debugger = inWP.Debugger;
			Debugger?.Information(string.Empty);
			string strResultText = null;

			try
			{
				Debugger?.Information("start parm: " + inPrimaryEntityName + "*" + inPrimaryEntityId);

				// get all phone number fields
				var numberFields = SearchFields(inWP, inPrimaryEntityName);
				// An entity without configured fields does nothing and reports success.
				Debugger?.Information("number fields: " + inPrimaryEntityName + " " + numberFields.Count);
				if (numberFields.Count > 0)
				{
					Entity eRecord = null;
					try
					{
						Debugger?.Information("number fields: " + string.Join(";", numberFields.ToArray()));
						// Only the configured fields are requested; if that retrieve throws, the
						// record is read again with all columns, and a second failure aborts with
						// an exception.
						eRecord = inWP.PluginManager.Service.Retrieve(inPrimaryEntityName, inPrimaryEntityId, new ColumnSet(numberFields.ToArray()));
					}
					catch
					{
						try
						{
							eRecord = inWP.PluginManager.Service.Retrieve(inPrimaryEntityName, inPrimaryEntityId, new ColumnSet(true));
						}
						catch (Exception ex)
						{
							Debugger?.Error("Error retrieving: ", ex);
							strResultText = "Error retrieving <entity> " + ex.Message;
							throw new System.Exception("Error retrieving all columns: " + ex.Message);
						}
					}

					Debugger?.Information("watting for number fields");

					// process values in numberfields
					foreach (string strCurrentNumberField in numberFields)
					{
						// get unclean number
						string strUnCleanPhoneNumber = eRecord.GetAttributeValue<string>(strCurrentNumberField);
						Debugger?.Information("unclean phone number: " + strCurrentNumberField + " value: " + (strUnCleanPhoneNumber ?? "No value!!"));

						// A blank value skips cleaning and leads to the delete branch below.
						if (!string.IsNullOrWhiteSpace(strUnCleanPhoneNumber))
						{
							// clean number
							strUnCleanPhoneNumber = PreProcessPhoneNumber(inWP, strUnCleanPhoneNumber);
							Debugger?.Information("clean phone number " + (strUnCleanPhoneNumber ?? "No value!!"));
						}

						Debugger?.Information("before query");

						QueryExpression query = new QueryExpression("phonenumber");
						query.ColumnSet = new ColumnSet(
							"phonenumberId",
							"entityid",
							"entityname",
							"formattedphonenumber",
							"cleanphonenumber",
							"attributename"
						);

						// entityid is compared against the string form of the record id, the same
						// string the create branch stores.
						var rowFilter = query.Criteria.AddFilter(LogicalOperator.And);
						rowFilter.AddCondition("entityname", ConditionOperator.Equal, inPrimaryEntityName);
						rowFilter.AddCondition("entityid", ConditionOperator.Equal, inPrimaryEntityId.ToString());
						rowFilter.AddCondition("attributename", ConditionOperator.Equal, strCurrentNumberField);

						Debugger?.Information("before retrieve");

						EntityCollection results = new EntityCollection();
						try
						{
							// If this query fails, the field is skipped, so no row is created
							// when one may already exist; the error is reported through
							// strResultText.
							results = inWP.PluginManager.Service.RetrieveMultiple(query);
						}
						catch (Exception ex)
						{
							Debugger?.Information("Error retrieving " + ex.Message);
							strResultText = "Error retrieving cleanphonenumber " + ex.Message;
							continue;
						}

						// add number
						if (!string.IsNullOrWhiteSpace(strUnCleanPhoneNumber))
						{
							Entity upd = null;
							// Only the first matching row is updated, and only its
							// cleanphonenumber is written.
							if (results.Entities.Count > 0)
							{
								Debugger?.Information("do update");

								// A row without an id is reported as an error and not written.
								if (results.Entities[0].Id == Guid.Empty)
								{
									Debugger?.Information("empty id");
									strResultText = "empty id";
								}
								else
								{
									upd = new Entity("phonenumber");
									upd.Id = results.Entities[0].Id;
									upd.Attributes.Add("cleanphonenumber", strUnCleanPhoneNumber);
									try
									{
										inWP.PluginManager.Service.Update(upd);
									}
									catch (Exception exa)
									{
										Debugger?.Information("Error updating " + exa.Message);
										strResultText = "Error updating cleanphonenumber " + exa.Message;
									}
								}
							}
							else
							{
								Debugger?.Information("do create" + "*" + inPrimaryEntityName + "*" + inPrimaryEntityId.ToString() + "*" + strCurrentNumberField + "*" + strUnCleanPhoneNumber);
								// New rows store the same key values the lookup above filters on,
								// so the next call finds and updates this row instead of creating
								// another.
								upd = new Entity("phonenumber");
								upd.Attributes.Add("entityname", inPrimaryEntityName);
								upd.Attributes.Add("entityid", inPrimaryEntityId.ToString());
								upd.Attributes.Add("attributename", strCurrentNumberField);
								upd.Attributes.Add("cleanphonenumber", strUnCleanPhoneNumber);
								// Example: "contact;<record id>;telephone1".
								upd.Attributes.Add("phonenumberguid", inPrimaryEntityName + ";" + inPrimaryEntityId.ToString() + ";" + strCurrentNumberField);
								try
								{
									inWP.PluginManager.Service.Create(upd);
								}
								catch (Exception exc)
								{
									Debugger?.Information("Error creating " + exc.Message);
									strResultText = "Error creating cleanphonenumber " + exc.Message;
								}
							}
						}
						else if (results.Entities.Count > 0)
						{
							// An empty value removes the first row found for this field, if there
							// is one.
							var p = results.Entities[0];
							try
							{
								// Only phonenumber rows are deleted; a mismatch is recorded like a
								// failed delete.
								if (p.LogicalName != "phonenumber")
								{
									throw new System.Exception("wrong entity to delete " + p.LogicalName);
								}

								inWP.PluginManager.Service.Delete(p.LogicalName, p.Id);
							}
							catch (Exception exd)
							{
								Debugger?.Information("Error deleting " + exd.Message);
								strResultText = "Error deleting cleanphonenumber " + exd.Message;
							}
						}
					}
				}

				if (strResultText == null)
				{
					Debugger?.Information("SUCCESS!");
				}
				else
				{
					Debugger?.Information("strResultText = " + strResultText);
				}

				// A null text after the loop means no field failed.
				if (strResultText == null)
				{
					return new Tuple<bool, string>(false, null);
				}
				return new Tuple<bool, string>(true, strResultText);

			}
			catch (Exception ex)
			{
				Debugger?.Error(ex);
				if (PerfectCoding.Debugger.ThrowOnException)
					throw ex;
				Debugger?.Information("OnException : resuming execution");
				// Unless ThrowOnException is set, any escaping error becomes a failure whose text
				// is the full exception string, including the retrieve error thrown above.
				return new Tuple<bool, string>(true, ex.ToString());
			}
			finally
			{
				Debugger?.StopMemberDebugging(null);
			}
		}

		/// <summary>
		/// Deletes the entries of the "phone number" table that belong to the given record.
		/// </summary>
		[PerfectCoding.MethodName("DeleteNumbers")]
		private void DeleteNumbers(DefaultWorker<PluginDataTI> inWP, EntityReference inEntityReference)
		{
			// Errors are logged and kept in inWP.LastException; they are rethrown only when
			// ThrowOnException is set, so otherwise the assign call completes normally.
			try
			{
				inWP.Debugger?.Information("DELETE NUMBERS " + inEntityReference.LogicalName + " " + inEntityReference.Id.ToString());
				QueryExpression query = new QueryExpression("phonenumber");
				query.ColumnSet = new ColumnSet("phonenumberId");
				var rowFilter = query.Criteria.AddFilter(LogicalOperator.And);
				rowFilter.AddCondition("entityname", ConditionOperator.Equal, inEntityReference.LogicalName);
				rowFilter.AddCondition("entityid", ConditionOperator.Equal, inEntityReference.Id.ToString());

				// Rows are matched by entity name and by the string form of the record id, as
				// AddNumbersFailed stores them, and each returned row is deleted one at a time.
				var res = inWP.PluginManager.Service.RetrieveMultiple(query);
				foreach (var e in res.Entities)
				{
					inWP.PluginManager.Service.Delete("phonenumber", e.Id);
				}

				inWP.Debugger?.Information("deleted");
				return;
			}
			catch (Exception ex)
			{
				inWP.Debugger?.Error(ex);
				inWP.LastException = ex;
				if (PerfectCoding.Debugger.ThrowOnException)
					throw ex;
				inWP.Debugger?.Information("OnException : resuming execution");
				return;
			}
			finally
			{
				inWP.Debugger?.StopMemberDebugging(null);
			}
		}

		/// <summary>
		/// Returns the comma-separated field names configured for the entity; on any failure it
		/// returns an empty list unless ThrowOnException is set.
		/// </summary>
		private List<string> GetPhoneNumberFields(DefaultWorker<PluginDataTI> inWP, string inEntityString)
		{
			inWP.Debugger?.Information(string.Empty);
			List<string> listResult;
			try
			{
				listResult = new List<string>();
				inWP.Debugger?.Information("parm: " + inEntityString);
				// The configuration key comes from reflection and is this method's name,
				// "GetPhoneNumberFields", so renaming the method changes the key it reads.
				string strPhoneFieldsConfig = inWP.PluginManager[MethodBase.GetCurrentMethod().Name];
				inWP.Debugger?.Information("val(0): " + strPhoneFieldsConfig);
				if (string.IsNullOrWhiteSpace(strPhoneFieldsConfig))
				{
					throw new System.Exception("fetching params from CRM did not work");
				}

				XmlDocument docConfig = new XmlDocument();
				try
				{
					docConfig.LoadXml(strPhoneFieldsConfig);
				}
				catch (System.Exception ex)
				{
					throw new System.Exception("parsing config xml params xml did not work " + ex.Message);
				}

				inWP.Debugger?.Information("try find node");
				// navigate x level (1:entity, 2:list of fields, 3:field names)
				var xnStrFields = General.FindNode(inEntityString.ToLower(), docConfig.ChildNodes);
				// The entity node is looked up by its lowercased logical name; an entity missing
				// from the configuration yields an empty list, not an error.
				if (xnStrFields != null)
				{
					inWP.Debugger?.Information("node found");
					foreach (XmlNode xnFields in xnStrFields.ChildNodes)
					{
						inWP.Debugger?.Information("node: " + xnFields.Name);
						if (xnFields.Name.ToLower() == "phonefields")
						{
							inWP.Debugger?.Information("found element " + xnFields.InnerText);
							// Example:
							// <contact><phonefields>telephone1,mobilephone</phonefields></contact>
							// gives ["telephone1", "mobilephone"]; empty entries are dropped,
							// other entries are not trimmed, and only the first phonefields child
							// is read.
							string[] strValuesArray = xnFields.InnerText.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

							listResult.AddRange(strValuesArray);
							break;
						}
					}
				}

				return listResult;
			}
			catch (Exception ex)
			{
				inWP.Debugger?.Error(ex);
				inWP.LastException = ex;
				if (PerfectCoding.Debugger.ThrowOnException)
					throw ex;
				inWP.Debugger?.Information("OnException : resuming execution");
				return new List<string>();
			}
			finally
			{
				inWP.Debugger?.StopMemberDebugging(null);
			}
		}
	}
}
