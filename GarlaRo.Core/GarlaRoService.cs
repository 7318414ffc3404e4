/*
 * Talks to one configured HTTP endpoint. Each public method builds form parameters keyed by a
 * "mode", adds an Authorization header from AuthHeaderUtil, posts through HttpClient and reads
 * fields by position after splitting the text body on ':' and then on '='. CheckAndAddFolders is
 * the one call that exchanges JSON, and MigrateNotes and MigrateTask stream a file as the body
 * with their parameters in the query string. Each request and its parsing run inside a delegate
 * handed to CheckResilienceAndExecute, which uses ResilientInvoker with a realtime or non-realtime
 * policy when that is enabled. HttpClient, GarlaRoEndpoint and MessageResource are set on the
 * shared Instance before any call. Inside each delegate, GarlaRoExceptions are rethrown and other
 * exceptions are logged and wrapped.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using GarlaRo.Auth;
using GarlaRo.Common;
using GarlaRo.Common.ResilienceFactory;
using GarlaRo.Common.Util;
using GarlaRo.Http;

namespace GarlaRo.Core
{
	/// <summary>
	/// Client for the mail server's single endpoint. Each call posts a "mode" plus parameters and
	/// reads back a colon-separated list of key=value segments. Every failure reaches the caller as
	/// a GarlaRoException.
	/// </summary>
	public class GarlaRoService
	{
		/// <summary>
		/// Carries every request through SendPostRequest. The two CSV uploads also call its
		/// GetParamsAsString to build their query string.
		/// </summary>
		public HTTPClient HttpClient { get; set; }

		/// <summary>
		/// Read again at the start of each call, so a new value applies to the next request.
		/// MigrateNotes and MigrateTask append '?' and their parameters to it, so a value that
		/// already has a query string would end up with a second '?'.
		/// </summary>
		public string GarlaRoEndpoint { get; set; }

		/// <summary>
		/// Looked up by a message key, with an English text passed alongside, to build the text of
		/// several exceptions thrown below.
		/// </summary>
		public MessageResource MessageResource { get; set; }

		/// <summary>
		/// Private, so the object exposed through Instance is the only one.
		/// </summary>
		private GarlaRoService() { }

		/// <summary>
		/// Returns the same object to every caller, so the three settable properties above are
		/// shared by all of them.
		/// </summary>
		public static GarlaRoService Instance { get { return INSTANCE; } }

		#region Public Methods

		/// <summary>
		/// Posts mode getCurrentUserZuid and returns the value after '=' in the second colon
		/// segment. A non-OK status skips parsing and returns null without throwing.
		/// </summary>
		public string GetCurrentUserZuid(UserContext userContext)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				var methodName = "GetCurrentUserZuid";
				var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				var endPoint = GarlaRoEndpoint;
				string zuid = null;
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", "");
				try
				{
					var httpRequest = new HTTPRequestContent(new Dictionary<string, string>() { { "mode", "getCurrentUserZuid" } });
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						String stringResponse = httpResponse.GetResponseAsString();
						EvdezaMailLogger.WriteLog(stringResponse, GarlaRoConstants.LEVEL_INFO);
						// Line breaks are removed before splitting, so a trailing newline does not
						// end up inside the returned zuid.
						string s = stringResponse.Replace(Environment.NewLine, "").Replace("\r", "");
						string[] arr = s.Split(':');
						// For "result=success:zuid=42", arr[0] gives "success" after its '=' and
						// arr[1] split on '=' gives "42". The match is case-sensitive, and a first
						// segment with no '=' is compared whole because IndexOf returns -1 and -1
						// + 1 is 0.
						if (arr[0].Substring(arr[0].IndexOf('=') + 1) == "success")
						{
							arr = arr[1].Split('=');
							zuid = arr[1];
						}
						else
						{
							throw new GarlaRoException(MessageResource.GetMessage("zmutils_getDomainList_invalidformat", "Invalid Authentication"));
						}
					}
				}
				catch (GarlaRoException e)
				{
					// Only this method logs a GarlaRoException before rethrowing it. The other
					// methods pass it on without logging.
					EvdezaMailLogger.WriteException(e);
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					// Runs on both success and failure, and logs an empty string when no zuid was
					// parsed.
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid ?? "");
				}
				return zuid;
			});
		}
		/// <summary>
		/// Sends all entries in one verifyUsersList request and maps each returned entry to its
		/// zuid. A non-OK status skips parsing and returns an empty dictionary.
		/// </summary>
		public Dictionary<string, string> VerifyEmailAndGetZuid(UserContext userContext, string[] emailList)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				var methodName = "VerifyEmailAndGetZuid";
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", emailList.Length + "");

				Dictionary<string, string> resultList = new Dictionary<string, string>();
				try
				{
					var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					var endPoint = GarlaRoEndpoint;
					var ulist = "";
					// Appends a comma after every entry. For example, ["u1","u2"] becomes "u1,u2,"
					// and the Substring below trims it to "u1,u2".
					for (int i = 0; i <= emailList.GetUpperBound(0); i++)
					{
						ulist += emailList[i] + ",";
					}
					// An empty emailList makes ulist "" and Substring(0, -1) throws. That surfaces
					// as a wrapped GarlaRoException, not an empty result.
					ulist = ulist.Substring(0, ulist.Length - 1);
					var httpRequest = new HTTPRequestContent(new Dictionary<string, string>()
					{  {"mode","verifyUsersList"},
						{ "ulist", ulist }});
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						var stringResponse = httpResponse.GetResponseAsString();
						EvdezaMailLogger.WriteLog(stringResponse, GarlaRoConstants.LEVEL_INFO);
						// Only carriage returns are removed here. The first segment must equal
						// "STATUS=SUCCESS" exactly, in upper case, or a format error is thrown.
						stringResponse = stringResponse.Replace("\r", "");
						EvdezaMailLogger.WriteLog("urlResponse" + stringResponse);
						string resultInfo = null;
						string[] infoArr = stringResponse.Split(':');

						if (infoArr[0] == "STATUS=SUCCESS")
						{
							// Drops the first seven characters of the second segment and keeps the
							// rest as the list. A segment of exactly seven characters leaves ""
							// and takes the "unable to verify" branch. A shorter one makes
							// Substring throw, and the catch wraps that.
							resultInfo = infoArr[1].Substring(7);
							if (!string.IsNullOrEmpty(resultInfo))
							{
								infoArr = resultInfo.Split(',');
							}
							else
							{
								throw new GarlaRoException(MessageResource.GetMessage("zmutils_VerifyAccountWithServer_unable", "Unable to verify the user status"));
							}

							// Each entry is split on '|'. For "u1|11,u2|22", the result maps u1 to
							// 11 and u2 to 22. An entry without '|' or a repeated key throws, and
							// the catch below wraps it.
							for (int i = 0; i <= infoArr.GetUpperBound(0); i++)
							{
								string[] emailAndZuid = infoArr[i].Split('|');
								resultList.Add(emailAndZuid[0], emailAndZuid[1]);
							}
						}
						else
						{
							throw new GarlaRoException(MessageResource.GetMessage("zmutils_VerifyAccountWithServer_invalidformat", "Invalid Response Format"));
						}
					}
				}
				catch (GarlaRoException e)
				{
					// GarlaRoExceptions built above pass through unchanged and unlogged. Anything
					// else is logged and wrapped.
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					// Logs how many pairs were stored. The count is zero when the call failed
					// before parsing.
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", resultList.Count + "");
				}
				return resultList;
			});
		}

		/// <summary>
		/// Returns the domain list and reports, through the ref arguments, the user limit and
		/// whether the caller is an org admin.
		/// </summary>
		public String[] GetDomainListAndSetIsAdmin(UserContext userContext, ref int userLimit, ref bool isOrgAdmin)
		{
			// A ref parameter cannot be used inside an anonymous method. The values are therefore
			// copied into locals that the delegate captures, and they are written back after it
			// returns. If the delegate throws, the write-back is skipped and the caller's
			// variables keep their input values.
			int userLimitInternal = userLimit;
			bool isOrgAdminInternal = isOrgAdmin;
			var result = CheckResilienceAndExecuteRealTime(delegate ()
			{
				String[] domainArr = null;

				try
				{
					var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					var endPoint = GarlaRoEndpoint;
					var httpRequest = new HTTPRequestContent(new Dictionary<string, string>() { { "mode", "getDomainList" } });
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						var stringResponse = httpResponse.GetResponseAsString();
						EvdezaMailLogger.WriteLog(stringResponse, GarlaRoConstants.LEVEL_INFO);

						string domainInfo = null;
						string[] infoArr = stringResponse.Split(':');
						string[] userLimitArr = null;

						// Unlike most calls here, this status is compared in upper case ("SUCCESS"
						// / "ERROR"). A first segment with no '=' is compared whole.
						if (infoArr[0].Substring(infoArr[0].IndexOf('=') + 1) == "SUCCESS")
						{
							domainInfo = infoArr[1];
							// The user-limit segment is optional. Without a third segment, or with
							// an empty one, userLimit keeps the value the caller passed in.
							if (infoArr.Length > 2)
							{
								if (!string.IsNullOrEmpty(infoArr[2]))
								{
									userLimitArr = infoArr[2].Split('=');
								}
							}

							// A third segment with no '=' makes userLimitArr[1] throw
							// IndexOutOfRangeException, which the outer catch wraps.
							if (userLimitArr != null)
							{
								// Convert.ToInt32 throws on a non-numeric value. The outer catch
								// wraps that in a GarlaRoException.
								userLimitInternal = Convert.ToInt32(userLimitArr[1]);
							}

							// For "status=SUCCESS:domains=d1,d2:limit=50", userLimit becomes 50
							// and infoArr becomes ["d1","d2"]. A domain list that holds '=' or ':'
							// would be cut at that character.
							infoArr = domainInfo.Split('=')[1].Split(',');
							isOrgAdminInternal = true;
						}
						else if (infoArr[0].Substring(infoArr[0].IndexOf('=') + 1) == "ERROR")
						{
							// The reason is read from the third segment. A body with fewer than
							// three segments throws IndexOutOfRangeException and is wrapped.
							domainInfo = infoArr[2];
							var reasonArr = domainInfo.Split('=');
							// Only the exact, case-sensitive reason "Invalid Org admin" counts as
							// a normal non-admin answer. Any other reason is reported as a format
							// error.
							if (reasonArr[1] == "Invalid Org admin")
							{
								isOrgAdminInternal = false;
							}
							else
							{
								throw new GarlaRoException(MessageResource.GetMessage("zmutils_VerifyAccountWithServer_invalidformat", "Invalid Response Format"));
							}
						}
						else
						{
							throw new GarlaRoException(MessageResource.GetMessage("zmutils_VerifyAccountWithServer_invalidformat", "Invalid Response Format"));
						}
						// In the SUCCESS branch, infoArr now holds the domain names. In the
						// non-admin branch it still holds the response's raw colon segments, and
						// those are what the caller receives.
						domainArr = infoArr;
					}
					else
					{
						// These are plain Exceptions, so the catch below logs them and wraps them
						// in a GarlaRoException.
						if (httpResponse.GetStatus() == HttpStatusCode.Unauthorized)
						{
							throw new Exception(MessageResource.GetMessage("zmutils_getDomainList_notloggedinonce", "User has not logged in yet"));
						}
						else
						{
							var errorString = httpResponse.GetResponseAsString();
							// Keeps the message suffix empty, never "null", when the error body is
							// missing.
							if (string.IsNullOrEmpty(errorString))
							{
								errorString = "";
							}
							throw new Exception(MessageResource.GetMessage("zmutils_500error", "Internal error") + ":" + errorString);
						}
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				return domainArr;
			});
			userLimit = userLimitInternal;
			isOrgAdmin = isOrgAdminInternal;
			return result;
		}

		/// <summary>
		/// Posts mode startPSTMigration and returns the task id the server reports. scheduledTime
		/// is sent as its decimal string. Every non-success outcome throws.
		/// </summary>
		public String StartMigration(UserContext userContext, String zuid, String jobId, long scheduledTime)
		{
			return CheckResilienceAndExecuteNonRealTime(delegate ()
			 {
				 var methodName = "StartMigration";
				 EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, jobId);
				 try
				 {
					 var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					 var endPoint = GarlaRoEndpoint;
					 string stringResponse = null;
					 String taskId = "";
					 var requestParams = new Dictionary<string, string>
					{
						{"mode", "startPSTMigration" },
						{ "jobId",jobId},
						{"scheduledTime",Convert.ToString(scheduledTime) }
					};
					 // zuid is optional. A null value, "0" or a negative number leaves it out of
					 // the request, while a non-numeric value makes long.Parse throw
					 // FormatException, which is wrapped below. The methods that take a string
					 // zuid all repeat this check.
					 if (zuid != null && long.Parse(zuid) > 0)
					 {
						 requestParams["zuid"] = zuid;
					 }
					 var httpRequest = new HTTPRequestContent(requestParams);
					 httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					 var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					 HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					 // A non-OK status skips parsing and fails the call.
					 if (httpResponse.GetStatus() == HttpStatusCode.OK)
					 {
						 stringResponse = httpResponse.GetResponseAsString();
						 EvdezaMailLogger.WriteLog(stringResponse, GarlaRoConstants.LEVEL_INFO);

						 string[] infoArr = stringResponse.Split(':');

						 // For "result=success:taskId=9", the task id is "9". The status check is
						 // case-sensitive, and a first segment without '=' throws
						 // IndexOutOfRangeException, which is wrapped.
						 if (infoArr[0].Split('=')[1].Equals("success"))
						 {
							 taskId = infoArr[1].Split('=')[1];
						 }
						 else
						 {
							 // The message is everything after "errmsg=", since the "+ 7" skips
							 // those seven characters, and it includes any later colon segments.
							 // For example, "result=fail:errmsg=quota" gives "quota". Because the
							 // test is > 0, a body that begins with "errmsg=" gets the generic
							 // message.
							 if (stringResponse.IndexOf("errmsg=") > 0)
							 {
								 throw new GarlaRoException(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
							 }
							 else
							 {
								 throw new GarlaRoException("Error in starting migration");
							 }
						 }
					 }
					 else
					 {
						 // Logs status and body first. TryAndLogResponse swallows any failure
						 // while reading them, so the exception on the next line is the one the
						 // caller gets.
						 TryAndLogResponse(httpResponse);
						 throw new GarlaRoException("Error in starting migration");
					 }
					 return taskId;
				 }
				 catch (GarlaRoException e)
				 {
					 throw e;
				 }
				 catch (Exception e)
				 {
					 EvdezaMailLogger.WriteException(e);
					 throw new GarlaRoException(e);
				 }
				 finally
				 {
					 // Runs whether the call returned or threw.
					 EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, jobId);
				 }
			 });
		}

		/// <summary>
		/// Handles requests and responses the same way as StartMigration, with mode
		/// startPersonalArchiveImport and three archive fields added. The returned task id comes
		/// from the second segment.
		/// </summary>
		public String StartPersonalArchiveMigration(UserContext userContext, String zuid, String jobId, long scheduledTime, String archiveName, String archiveType, bool isAdminImport)
		{
			return CheckResilienceAndExecuteNonRealTime(delegate ()
			{
				var methodName = "startPersonalArchiveImport";
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, jobId);
				try
				{
					var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					var endPoint = GarlaRoEndpoint;
					string stringResponse = null;
					String taskId = "";
					// isAdminImport.ToString() sends "True" or "False", with a capital first
					// letter.
					var requestParams = new Dictionary<string, string>
					{   {"mode", "startPersonalArchiveImport" },
						{ "jobId",jobId},
						{"scheduledTime",Convert.ToString(scheduledTime) },
						{ "archiveName", archiveName},
						{"archiveType",archiveType},
						{"isAdminImport",isAdminImport.ToString()} };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					// The same parsing as StartMigration applies. A non-OK status fails the call.
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						stringResponse = httpResponse.GetResponseAsString();
						EvdezaMailLogger.WriteLog(stringResponse, GarlaRoConstants.LEVEL_INFO);

						string[] infoArr = stringResponse.Split(':');

						if (infoArr[0].Split('=')[1].Equals("success"))
						{
							taskId = infoArr[1].Split('=')[1];
						}
						else
						{
							// Extracts the server message the same way as StartMigration: the text
							// after "errmsg=", when that text does not start the body.
							if (stringResponse.IndexOf("errmsg=") > 0)
							{
								throw new GarlaRoException(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
							}
							else
							{
								throw new GarlaRoException("Error in starting migration");
							}
						}
					}
					else
					{
						TryAndLogResponse(httpResponse);
						throw new GarlaRoException("Error in starting migration");
					}
					return taskId;
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, jobId);
				}
			});
		}

		/// <summary>
		/// Returns an empty dictionary when the status is not OK or when the flag segment is false.
		/// Only a success body whose flag is true fills it. Unlike most calls, it writes no Enter
		/// or Exit log.
		/// </summary>
		public Dictionary<string, string> GetFailedPSTEntries(UserContext userContext, string jobId, string zuid)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				Dictionary<string, string> failedPST = new Dictionary<string, string>();
				try
				{
					var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					var endPoint = GarlaRoEndpoint;
					string stringResponse = null;
					var requestParams = new Dictionary<string, string>
					{   {"mode", "getFailedPSTEntries" },
						{ "jobId",jobId} };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						stringResponse = httpResponse.GetResponseAsString();
						EvdezaMailLogger.WriteLog(stringResponse, GarlaRoConstants.LEVEL_INFO);

						string[] infoArr = stringResponse.Split(':');

						if (infoArr[0].Split('=')[1].Equals("success"))
						{
							// The third segment's value is read with bool.Parse, which accepts
							// "true" or "false" in any case. Any other value throws and is
							// wrapped. When the flag is true, the list sits in the fourth segment.
							if (bool.Parse(infoArr[2].Split('=')[1]))
							{
								String[] pstStrings = infoArr[3].Split('=')[1].Split(',');
								string[] pst;
								foreach (String pstString in pstStrings)
								{
									pst = pstString.Split('|');
									// An entry "a|b" is stored with b as the key and a as the
									// value, the reverse of its order in the text. A repeated b,
									// or an entry without '|', throws and is wrapped.
									failedPST.Add(pst[1], pst[0]);
								}
							}
						}
						else
						{
							if (stringResponse.IndexOf("errmsg=") > 0)
							{
								throw new GarlaRoException(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
							}
							else
							{
								throw new GarlaRoException("Error in getting failedPSTEntries");
							}
						}
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				return failedPST;
			});
		}

		/// <summary>
		/// Passes a null fileKey, so the request carries neither fileKey nor fileSource.
		/// </summary>
		public String[] GetJobIdAndImportId(UserContext userContext, String zuid, string jobId, String fileName, long folderId)
		{
			return GetJobIdAndImportId(userContext, zuid, jobId, fileName, folderId, null);
		}


		/// <summary>
		/// Posts mode addPSTEntry and returns a two-element array {jobId, importId}. A blank jobId
		/// is left out of the request, and the jobId the server sends back is returned in its
		/// place.
		/// </summary>
		public String[] GetJobIdAndImportId(UserContext userContext, String zuid, string jobId, String fileName, long folderId, string fileKey)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				var methodName = "GetJobIdAndImportId";
				String importId = null;
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Entry", jobId, fileName);
				try
				{
					var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					var endPoint = GarlaRoEndpoint;
					var requestParams = new Dictionary<string, string>
					{   {"fileName",fileName },
						{ "mode","addPSTEntry"},
						{"currFolderId",Convert.ToString(folderId) } };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					if (!string.IsNullOrEmpty(jobId))
					{
						requestParams.Add("jobId", jobId);
					}
					// fileSource is sent only together with a non-empty fileKey.
					if (!string.IsNullOrEmpty(fileKey))
					{
						requestParams.Add("fileKey", fileKey);
						requestParams.Add("fileSource", Convert.ToString(1));
					}
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						var stringResponse = httpResponse.GetResponseAsString();
						// Any "success" anywhere in the body counts. Without one, the method
						// returns the jobId it was given and a null importId.
						if (stringResponse.IndexOf("success") != -1)
						{
							var infoArr = stringResponse.Split(':');
							// Exactly three segments are required. For
							// "s=success:jobId=12:importId=34", the text after the last '=' of
							// segments two and three gives ["12","34"].
							if (infoArr.Length != 3)
							{
								throw new Exception("invalid response format from server");
							}
							// jobId is the captured parameter, so the parsed value replaces the
							// caller's value for both the exit log and the returned array.
							jobId = infoArr[1].Substring(infoArr[1].LastIndexOf('=') + 1);
							importId = infoArr[2].Substring(infoArr[2].LastIndexOf('=') + 1);
						}
						
					}
					else
					{
						TryAndLogResponse(httpResponse);
						throw new GarlaRoException(GarlaRoException.ErrorCode.MIGRATION_PST_UPLOAD_FAILED);
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", jobId, importId);
				return new string[] { jobId, importId };
			});
		}

		/// <summary>
		/// Returns, for each folder id, a two-element array with the counts the server sends for
		/// that folder. Any outcome other than a parsed success throws.
		/// </summary>
		public Dictionary<long, string[]> GetMessageCount(UserContext userContext, String zuid, String jobId)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				var methodName = "GetMessageCount";
				var resultList = new Dictionary<long, string[]>();
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Entry", jobId, jobId);
				try
				{
					var endPoint = GarlaRoEndpoint;
					var requestParams = new Dictionary<string, string>() {
					{ "mode","getMsgCount" },{ "jobId", jobId}  };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						string stringResponse = httpResponse.GetResponseAsString();
						string[] infoArr = null;
						// A body that contains neither word is treated as an error without further
						// parsing.
						if (stringResponse.Contains("success") || stringResponse.Contains("errmsg"))
						{
							infoArr = stringResponse.Split(':');

							if (infoArr[0].Split('=')[1].Equals("success"))
							{
								// Takes the text after the first '=', then strips the brackets and
								// surrounding spaces. For
								// "status=success:counts=[101=5|3,102=7|0]", this yields
								// "101=5|3,102=7|0", and the dictionary maps 101 to ["5","3"] and
								// 102 to ["7","0"].
								String folderRes = infoArr[1].Substring(infoArr[1].IndexOf('=') + 1).Replace("[", "").Replace("]", "").Trim();
								string[] messageCounts = folderRes.Split(',');
								foreach (String messageCount in messageCounts)
								{
									string[] countPair = messageCount.Split('=');
									string[] counts = countPair[1].Split('|');
									// Keys go through Convert.ToInt64, so a non-numeric or
									// repeated id throws and is wrapped. An empty list "[]" leaves
									// one empty entry with no '=' part, and it throws the same
									// way.
									resultList.Add(Convert.ToInt64(countPair[0]), new string[] { counts[0], counts[1] });
								}
							}
							else
							{
								// Logs the full response before throwing the server message, which
								// is the text after "errmsg=".
								TryAndLogResponse(httpResponse);
								if (stringResponse.IndexOf("errmsg=") > 0)
								{
									throw new Exception(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
								}
								else
								{
									throw new Exception("Error in getting message count");
								}
							}
						}
						else
						{
							throw new Exception("Error in getting message count");
						}
					}
					else
					{
						TryAndLogResponse(httpResponse);
						throw new GarlaRoException(GarlaRoException.ErrorCode.MIGRATION_PST_UPLOAD_FAILED);
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", jobId);
				return resultList;
			});
		}

		/// <summary>
		/// Uploads a CSV file as the raw request body and returns the server's task id. It returns
		/// -1 when the status is not OK or the body lacks "success".
		/// </summary>
		public long MigrateNotes(UserContext userContext, String zuid, string notesCSVFilePath)
		{
			return CheckResilienceAndExecuteNonRealTime(delegate ()
			{
				var methodName = "MigrateNotes";
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, notesCSVFilePath);
				var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				var endPoint = GarlaRoEndpoint;
				long taskId = -1;
				try
				{
					// The file name sent is the text after the last backslash. A path without a
					// backslash is sent whole, because LastIndexOf returns -1.
					var requestParams = new Dictionary<string, string>()
					{ {"mode","migrateNotes" }, { "fileName", notesCSVFilePath.Substring(notesCSVFilePath.LastIndexOf('\\') + 1)}};
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					// The parameters go into the query string because the body carries the file
					// bytes.
					var paramsAsString = HttpClient.GetParamsAsString(requestParams);
					// ContentLength is taken from the file's size on disk. A missing file makes
					// File.OpenRead throw, and that is wrapped as a GarlaRoException.
					var httpRequest = new HTTPRequestContent(File.OpenRead(notesCSVFilePath), HTTPRequestContent.ContentType.BINARY);
					httpRequest.ContentLength = new FileInfo(notesCSVFilePath).Length;
					var headerDictionary = new Dictionary<string, string> { { "Authorization", accessToken } };
					endPoint = endPoint + "?" + paramsAsString;
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						var stringResponse = httpResponse.GetResponseAsString();
						stringResponse = stringResponse.Replace(Environment.NewLine, "");
						stringResponse = stringResponse.Replace("\r", "");
						if (stringResponse != null && stringResponse.Contains("success"))
						{
							string[] infoArr = stringResponse.Split(':');
							if (infoArr[0].Split('=')[1].Equals("success"))
							{
								// For "s=success:taskId=77", the task id becomes 77. A non-numeric
								// value makes long.Parse throw, and that is wrapped.
								taskId = long.Parse(infoArr[1].Split('=')[1]);
							}
							else
							{
								// Reached only when "success" appears somewhere other than as the
								// first segment's value.
								TryAndLogResponse(httpResponse);
								if (stringResponse.IndexOf("errmsg=") > 0)
								{
									throw new Exception(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
								}
								else
								{
									throw new Exception("Error in uploading notes");
								}
							}

						}
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, notesCSVFilePath, taskId + "");
				}
				return taskId;
			});
		}

		/// <summary>
		/// Follows the same upload flow as MigrateNotes with mode migrateTask, and returns -1 in
		/// the same cases.
		/// </summary>
		public long MigrateTask(UserContext userContext, String zuid, string taskCSVFilePath)
		{
			return CheckResilienceAndExecuteNonRealTime(delegate ()
			{
				var methodName = "MigrateTask";
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, taskCSVFilePath);
				var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				var endPoint = GarlaRoEndpoint;
				long taskId = -1;
				try
				{
					var requestParams = new Dictionary<string, string>()
					{  {"mode","migrateTask" },{"fileName",taskCSVFilePath.Substring(taskCSVFilePath.LastIndexOf('\\') + 1)} };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					var paramsAsString = HttpClient.GetParamsAsString(requestParams);
					// The stream is sized from the file on disk, as in MigrateNotes. A missing
					// file throws and is wrapped.
					var httpRequest = new HTTPRequestContent(File.OpenRead(taskCSVFilePath), HTTPRequestContent.ContentType.BINARY);
					httpRequest.ContentLength = new FileInfo(taskCSVFilePath).Length;
					var headerDictionary = new Dictionary<string, string> { { "Authorization", accessToken } };
					endPoint = endPoint + "?" + paramsAsString;
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						string stringResponse = httpResponse.GetResponseAsString();
						stringResponse = stringResponse.Replace(Environment.NewLine, "");
						stringResponse = stringResponse.Replace("\r", "");
						if (stringResponse != null && stringResponse.Contains("success"))
						{
							string[] infoArr = stringResponse.Split(':');
							if (infoArr[0].Split('=')[1].Equals("success"))
							{
								// The task id is the value after '=' in the second segment, parsed
								// as a long.
								taskId = long.Parse(infoArr[1].Split('=')[1]);
							}
							else
							{
								if (stringResponse.IndexOf("errmsg=") > 0)
								{
									throw new Exception(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
								}
								else
								{
									throw new Exception("Error in uploading notes");
								}
							}
						}
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, taskCSVFilePath, taskId + "");
				}
				return taskId;
			});
		}

		/// <summary>
		/// Returns the server's completion flag. A non-OK status returns false without throwing, so
		/// false alone does not separate an unfinished job from a request that failed.
		/// </summary>
		public bool HasMigrationCompleted(UserContext userContext, String zuid, String jobId)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				var methodName = "HasMigrationCompleted";
				var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				var endPoint = GarlaRoEndpoint;
				bool status = false;
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, jobId, "" + status);
				try
				{
					var requestParams = new Dictionary<string, string>
					{
						{ "mode","hasMigrationCompleted" },{ "jobId", jobId}
					};
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						string stringResponse = httpResponse.GetResponseAsString();
						string[] infoArr = null;
						// A body that contains neither "success" nor "errmsg" is reported as an
						// error.
						if (stringResponse.Contains("success") || stringResponse.Contains("errmsg"))
						{
							infoArr = stringResponse.Split(':');

							if (infoArr[0].Split('=')[1].Equals("success"))
							{
								// Applies bool.Parse to the text after the first '='. For example,
								// "s=success:done=true" gives true, and any value other than true
								// or false throws and is wrapped.
								status = bool.Parse(infoArr[1].Substring(infoArr[1].IndexOf('=') + 1));
							}
							else
							{
								if (stringResponse.IndexOf("errmsg=") > 0)
								{
									throw new Exception(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
								}
								else
								{
									throw new Exception("Error in getting migration status");
								}
							}
						}
						else
						{
							throw new Exception("Error in getting migration status");
						}
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, jobId, "" + status);
				}
				return status;
			});
		}

		/// <summary>
		/// Returns a three-element array: "success", followed by the values of the second and third
		/// segments. For example, "s=success:a=10:b=4" gives ["success","10","4"]. Every failure
		/// throws, so callers only ever receive this success shape.
		/// </summary>
		public String[] GetNotesCount(UserContext userContext, String zuid, String scheduleTime)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				var methodName = "GetNotesCount";
				var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				var endPoint = GarlaRoEndpoint;
				string[] stringArr = new string[3];
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, scheduleTime);
				try
				{
					// Unlike the migration calls, this request carries no jobId. The schedule time
					// string is sent as given.
					var requestParams = new Dictionary<string, string> { { "mode", "getNotesMigrationStatus" }, { "scheduleTime", scheduleTime } };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						string stringResponse = httpResponse.GetResponseAsString();
						string[] infoArr = stringResponse.Split(':');
						string[] msgArr = infoArr[0].Split('=');
						if (msgArr[1].Equals("success"))
						{
							stringArr[0] = "success";
							msgArr = infoArr[1].Split('=');
							stringArr[1] = msgArr[1];
							msgArr = infoArr[2].Split('=');
							stringArr[2] = msgArr[1];
						}
						else
						{
							// Stored before the throw so the exit log in finally can record the
							// status the server sent.
							stringArr[0] = msgArr[1];
							if (stringResponse.IndexOf("errmsg=") > 0)
							{
								throw new Exception(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
							}
							else
							{
								throw new Exception("Error in getting notes count");
							}
						}
					}
					else
					{
						TryAndLogResponse(httpResponse);
						throw new Exception("Error in getting notes count");
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, scheduleTime, stringArr[0], stringArr[2]);
				}
				return stringArr;
			});
		}

		/// <summary>
		/// Works like GetNotesCount with mode getTaskMigrationStatus, and returns the same
		/// three-element shape.
		/// </summary>
		public String[] GetTaskCount(UserContext userContext, String zuid, String scheduleTime)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			{
				var methodName = "GetTaskCount";
				var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				var endPoint = GarlaRoEndpoint;
				string[] stringArr = new string[3];
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter", zuid, scheduleTime);
				try
				{
					var requestParams = new Dictionary<string, string> { { "mode", "getTaskMigrationStatus" }, { "scheduleTime", scheduleTime } };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						string stringResponse = httpResponse.GetResponseAsString();
						string[] infoArr = stringResponse.Split(':');
						string[] msgArr = infoArr[0].Split('=');
						// Same positional parsing as GetNotesCount. A success body with fewer than
						// three segments throws IndexOutOfRangeException, which is wrapped.
						if (msgArr[1].Equals("success"))
						{
							stringArr[0] = "success";
							msgArr = infoArr[1].Split('=');
							stringArr[1] = msgArr[1];
							msgArr = infoArr[2].Split('=');
							stringArr[2] = msgArr[1];
						}
						else
						{
							stringArr[0] = msgArr[1];
							if (stringResponse.IndexOf("errmsg=") > 0)
							{
								throw new Exception(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
							}
							else
							{
								throw new Exception("Error in getting task count");
							}
						}
					}
					else
					{
						TryAndLogResponse(httpResponse);
						throw new Exception("Error in getting task count");
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, scheduleTime, stringArr[0], stringArr[2]);
				}
				return stringArr;
			});
		}

		/// <summary>
		/// Returns the folder id the server gives for folderName, placed under parentFolderId when
		/// one is given. Every non-success outcome throws.
		/// </summary>
		public String CheckAndAddFolder(UserContext userContext, String zuid, String folderName, String parentFolderId)
		{
			return CheckResilienceAndExecuteNonRealTime(delegate ()
			{
				var methodName = "CheckAndAddFolder";
				var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				var endPoint = GarlaRoEndpoint;
				string folderId = null;
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Entry", zuid, folderName, parentFolderId);
				try
				{
					var requestParams = new Dictionary<string, string> { { "mode", "checkAndAddFolder" }, { "foldername", folderName } };
					if (zuid != null && long.Parse(zuid) > 0)
					{
						requestParams["zuid"] = zuid;
					}
					// A null or empty parentFolderId leaves the parameter out of the request.
					if (!string.IsNullOrEmpty(parentFolderId))
					{
						requestParams["parentfolderid"] = parentFolderId;
					}
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						string stringResponse = httpResponse.GetResponseAsString();
						string[] infoArr = stringResponse.Split(':');
						if (infoArr[0].Split('=')[1].Equals("success"))
						{
							// For "s=success:folderId=88", the returned id is "88".
							folderId = infoArr[1].Split('=')[1];
						}
						else
						{
							if (stringResponse.IndexOf("errmsg=") > 0)
							{
								throw new Exception(stringResponse.Substring(stringResponse.IndexOf("errmsg") + 7));
							}
							else
							{
								throw new Exception("Error in creating folder");
							}
						}
					}
					else
					{
						TryAndLogResponse(httpResponse);
						throw new Exception("Error in creating folder");
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				finally
				{
					EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", zuid, folderName, parentFolderId, folderId);
				}
				return folderId;
			});
		}

		/// <summary>
		/// Unlike the methods with a string zuid, this one takes zuid as a long and always sends
		/// it, even when it is zero.
		/// </summary>
		public Dictionary<string, long> CheckAndAddFolders(UserContext userContext, long zuid, string[] folderPathArr)
		{
			return CheckResilienceAndExecuteNonRealTime(delegate ()
			{
				var methodName = "CheckAndAddFolders";
				var folderIds = new Dictionary<string, long>();
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Entry", folderPathArr.Count() + "");
				try
				{
					var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
					var endPoint = GarlaRoEndpoint;
					// The paths are serialised as a JSON array. JArray.ToString() produces
					// indented JSON, and that text is sent as the folderPaths form value.
					JArray folderArr = new JArray();
					foreach (var folder in folderPathArr)
					{
						folderArr.Add(folder);
					}
					string folderPaths = folderArr.ToString();
					var requestParams = new Dictionary<string, string>();
					requestParams.Add("zuid", Convert.ToString(zuid));
					requestParams.Add("mode", "bulkCheckAndAddFolder");
					requestParams.Add("folderPaths", folderPaths);
					var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					var httpRequest = new HTTPRequestContent(requestParams);
					httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					if (httpResponse.GetStatus() == HttpStatusCode.OK)
					{
						string response = httpResponse.GetResponseAsString();
						JObject res = JObject.Parse(response);
						// A non-OK status, a status other than "success", or a missing result
						// object returns an empty dictionary without an error.
						if (res["status"] != null && res["status"].Value<string>().Equals("success") && res["result"] != null)
						{
							JObject result = res["result"].Value<JObject>();
							foreach (var folderPath in result.Properties().Select(p => p.Name).ToList())
							{
								// The (long) cast requires each value to be an integer. For
								// example, {"status":"success","result":{"A":11,"A/B":12}} yields
								// A→11 and A/B→12.
								folderIds.Add(folderPath, (long)result[folderPath]);
							}
						}
					}
				}
				catch (GarlaRoException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					EvdezaMailLogger.WriteException(e);
					throw new GarlaRoException(e);
				}
				EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit");
				return folderIds;
			});
		}

		/// <summary>
		/// Returns a two-element object array: the bool flag, then the cluster string or null.
		/// Callers cast each element. A non-OK status skips parsing and returns {false, null}.
		/// </summary>
		public object[] IsUDSEnabled(UserContext userContext)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			 {
				 var methodName = "IsUDSEnabled";
				 var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				 var endPoint = GarlaRoEndpoint;
				 bool isUDSEnabled = false;
				 string cluster = null;
				 EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter");
				 try
				 {
					 var httpRequest = new HTTPRequestContent(new Dictionary<string, string>() { { "mode", "isUseUDSServer" } });
					 httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					 var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					 HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					 if (httpResponse.GetStatus() == HttpStatusCode.OK)
					 {
						 string s = httpResponse.GetResponseAsString().Replace(Environment.NewLine, "").Replace("\r", "");
						 string[] arr = s.Split(':');
						 if (arr[0].Substring(arr[0].IndexOf('=') + 1) == "success")
						 {
							 string[] valueArr = arr[1].Split('=');
							 isUDSEnabled = bool.Parse(valueArr[1]);
							 // The cluster is read only when there are exactly three segments and
							 // the third splits into exactly two parts. "s=success:f=true:c=x"
							 // gives {true,"x"}, and "s=success:f=false" gives {false,null}.
							 if (arr.Length == 3)//cluster
							 {
								 valueArr = arr[2].Split('=');
								 if (valueArr.Length == 2)
								 {
									 cluster = valueArr[1];
								 }
							 }
						 }
						 else
						 {
							 throw new GarlaRoException(MessageResource.GetMessage("zmutils_getDomainList_invalidformat", "Invalid Response Format"));
						 }
					 }
				 }
				 catch (GarlaRoException e)
				 {
					 throw e;
				 }
				 catch (Exception e)
				 {
					 EvdezaMailLogger.WriteException(e);
					 throw new GarlaRoException(e);
				 }
				 finally
				 {
					 EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", "" + isUDSEnabled, cluster);
				 }
				 return new object[] { isUDSEnabled, cluster };
			 });
		}

		/// <summary>
		/// Works like IsUDSEnabled with mode isUseZMUDFSServer, but returns only the flag. False
		/// also comes back on a non-OK status.
		/// </summary>
		public bool IsZMUDFSEnabled(UserContext userContext)
		{
			return CheckResilienceAndExecuteRealTime(delegate ()
			 {
				 var methodName = "IsUDSEnabled";
				 var accessToken = AuthHeaderUtil.GetAuthorizationHeaderValue(userContext);
				 var endPoint = GarlaRoEndpoint;
				 bool isZMUDFSEnabled = false;
				 EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Enter");
				 try
				 {
					 var httpRequest = new HTTPRequestContent(new Dictionary<string, string>() { { "mode", "isUseZMUDFSServer" } });
					 httpRequest.SetContentType(HTTPRequestContent.ContentType.FORM);
					 var headerDictionary = new Dictionary<string, string>() { { "Authorization", accessToken } };
					 HTTPResponseContent httpResponse = HttpClient.SendPostRequest(endPoint, headerDictionary, httpRequest);
					 if (httpResponse.GetStatus() == HttpStatusCode.OK)
					 {
						 var stringResponse=httpResponse.GetResponseAsString().Replace(Environment.NewLine, "").Replace("\r", "");
						 string[] arr = stringResponse.Split(':');
						 if (arr[0].Substring(arr[0].IndexOf('=') + 1) == "success")
						 {
							 arr = arr[1].Split('=');
							 // bool.Parse accepts "true" or "false" in any case. Any other value
							 // throws and is wrapped.
							 isZMUDFSEnabled = bool.Parse(arr[1]);
						 }
						 else
						 {
							 throw new GarlaRoException(MessageResource.GetMessage("zmutils_getDomainList_invalidformat", "Invalid Response Format"));
						 }
					 }
				 }
				 catch (GarlaRoException e)
				 {
					 throw e;
				 }
				 catch (Exception e)
				 {
					 EvdezaMailLogger.WriteException(e);
					 throw new GarlaRoException(e);
				 }
				 finally
				 {
					 EvdezaMailLogger.WriteLog(CLASSNAME, methodName, "Exit", "" + isZMUDFSEnabled);
				 }
				 return isZMUDFSEnabled;
			 });
		}

		/// <summary>
		/// Writes status and body to the log and swallows any exception from reading them. This
		/// lets callers log a failed response just before throwing their own error.
		/// </summary>
		private static void TryAndLogResponse(HTTPResponseContent responseContent)
		{
			try
			{
				EvdezaMailLogger.WriteLog(responseContent.GetStatus() + ":" + responseContent.GetResponseAsString());
			}
			catch (Exception e)
			{
				EvdezaMailLogger.WriteException(e);
			}
		}
		#endregion


		#region Resilience related methods

		/// <summary>
		/// Used by the status queries and lookups.
		/// </summary>
		private T CheckResilienceAndExecuteRealTime<T>(Func<T> func)
		{
			return CheckResilienceAndExecute(RetryPolicies.REALTIME, func);
		}

		/// <summary>
		/// Used by the calls that start jobs, upload files or create folders.
		/// </summary>
		private T CheckResilienceAndExecuteNonRealTime<T>(Func<T> func)
		{
			return CheckResilienceAndExecute(RetryPolicies.NON_REALTIME, func);
		}

		/// <summary>
		/// When ResilientInvoker is disabled, the delegate runs once, synchronously, with no
		/// policy. Otherwise the delegate and the chosen policy are handed to ExecuteUsingPolicy.
		/// </summary>
		private T CheckResilienceAndExecute<T>(RetryPolicies policy, Func<T> func)
		{
			if (ResilientInvoker.IsEnabled())
			{
				return ResilientInvoker.ExecuteUsingPolicy(policy, func);
			}
			else
			{
				return func.Invoke();
			}
		}

		#endregion

		/// <summary>
		/// The class name passed to each Enter and Exit log call.
		/// </summary>
		private static readonly String CLASSNAME = typeof(GarlaRoService).Name;

		/// <summary>
		/// Created eagerly in the static initializer. HttpClient, GarlaRoEndpoint and
		/// MessageResource are still null until a caller sets them.
		/// </summary>
		private static readonly GarlaRoService INSTANCE = new GarlaRoService();
	}
}
