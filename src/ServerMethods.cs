/*
 * Connects the Innovator server to a component engineering cloud service and keeps local
 * manufacturer and manufacturer part items linked to cloud objects. Most public methods look up
 * the service base URL (CE_GetSolrUrl) and a session id (CE_GetSessionId), build an XML payload
 * and post it through CE_MakeRequestToCloud. That method only accepts URLs under the base URL and
 * retries once with a fresh session when the cloud reports code "2". Replies are reshaped into AML
 * with inline XSLT, and mapping rules come from CE_Settings, flattened by CE_GetFormattedSettings
 * and read by the create, update, delete and state hooks. Methods mostly call each other through
 * Innovator method dispatch, not direct C# calls. They share the static _featureLicense value and
 * the HTTP session slot "CE_OldObjectId", which a before-update hook writes and the matching
 * after-update hook reads. A sync runs as CE_CreateNewSync, then CE_SendSyncBatch once per batch,
 * then CE_GetSyncStatus or CE_GetSyncSummary and CE_DoMatch.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using Aras.IOM;
using Exception = System.Exception;

#endregion

namespace Aras.CE
{
    /// <summary>
    /// Each public static method takes the request item as callContext and returns an Item, either
    /// a result, an error item or callContext itself. Calls between methods mostly go through
    /// newItem("ItemType", methodName).apply() or Innovator.applyMethod, so each nested call runs
    /// as a separate server method with its own context item.
    /// </summary>
    public static class ServerMethods
    {
        /// <summary>
        /// Process-wide value shared by every user and request. It is written only by
        /// setFeatureLicense and read only when GenerateNewSession fills the feature_license
        /// element. If it was never set, string.Format renders the null as an empty element.
        /// </summary>
        private static string _featureLicense;

        /// <summary>
        /// Opens a new cloud session. It consumes a license through CE_ValidateLicense, checks the
        /// feature through CE_GetFeature, and posts an Authentication Add message to the session
        /// endpoint under the base URL. It returns the raw CE_MakeRequestToCloud result, or an
        /// error item, and CE_GetSessionId parses the session_id and expiration_ts from it.
        /// </summary>
        private static Item GenerateNewSession(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            // The base URL is fetched first because the session URL is built under it.
            // CE_MakeRequestToCloud rejects any service URL that is not under this same base.
            Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
            string solrUrl = solrUrlItem.getResult();
            // CE_ValidateLicense returns a LicenseInfo item whose feature_id belongs to the first
            // license feature it could consume. Only that id is used here.
            Item validateLicense = callContext.newItem("ItemType", "CE_ValidateLicense");
            validateLicense = validateLicense.apply();
            if (validateLicense.isError())
            {
                return inn.newError(validateLicense.getErrorString());
            }

            string featureId = validateLicense.getProperty("feature_id");

            // The result of CE_GetFeature is used only for its error state. Nothing is read from
            // it after the check.
            Item getFeature = callContext.newItem("ItemType", "CE_GetFeature");
            getFeature.setProperty("feature_id", featureId);

            Item feature = getFeature.apply();
            if (feature.isError())
            {
                return inn.newError(feature.getErrorString());
            }

            // The database name, the user's login name and the feature id are the values that tie
            // the new session to this server and user.
            string databaseName = inn.getConnection().GetDatabaseName();
            // A fixed IP address string is sent as ip_address. It does not come from the request.
            string ipAddress = "10.122.150.214";
            string userId = inn.getUserID();
            // getItemById on the current user id gives the User item, and its login_name becomes
            // the user_name element.
            Item user = inn.getItemById("User", userId);
            string userName = user.getProperty("login_name");
            string gsUrl = string.Format("{0}/ce/session", solrUrl);
            // Placeholders {0} to {4} are filled in the order ip address, user name, feature
            // license, feature id and database name by the string.Format call that follows.
            string authRequest = @"
				<Authentication operation='Add'>
					<Session>
						<ip_address>{0}</ip_address>
						<user_name>{1}</user_name>
						<feature_license>{2}</feature_license>
						<feature_id>{3}</feature_id>
						<db_name>{4}</db_name>
					</Session>
				</Authentication>";
            // The argument order must match the placeholder numbers in the template. Swapping two
            // of them would send, for example, the feature id in the license element.
            authRequest = string.Format(authRequest, ipAddress, userName, _featureLicense, featureId, databaseName);
            //CE_MakeRequestToCloud Body
            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            cloudRequest.setProperty("service_url", gsUrl);
            cloudRequest.setProperty("payload", authRequest);
            // On success this is a result item holding the response body text. Errors from the
            // cloud call come back as error items that the caller checks.
            cloudRequest = cloudRequest.apply();
            return cloudRequest;
        }

        /// <summary>
        /// Finds the current user's CE_MainPreferences item, where the session id and its expiry
        /// are cached. It walks from User through its Alias relationship to the Identity, then to
        /// the Preference for that identity. It returns an error item only when the user query
        /// fails, and null when no preference or no single CE_MainPreferences row is found.
        /// </summary>
        private static Item GetPreferenceItem(Item callContext)
        {
            
            Innovator inn = callContext.getInnovator();
            string userId = inn.getUserID();
            string aml = @"
				<AML>
					<Item type='User' id='{0}' action='get' select='id'>
						<Relationships>
							<Item type='Alias' action='get' select='related_id(id)'></Item>
						</Relationships>
					</Item>
				</AML>
			";
            
            // An empty item loaded with AML runs the whole query, including the Alias relationship
            // and its related identity, in a single request.
            Item getUser = callContext.newItem();
            getUser.loadAML(string.Format(aml, userId));
            getUser = getUser.apply();
            if (getUser.isError())
            {
                return inn.newError(getUser.getErrorString());
            }

            //Get user's Identity ID
            Item identity = getUser.getItemsByXPath("Relationships/Item[@type='Alias']/related_id/Item[@type='Identity']");
            // The identity id found through the Alias relationship keys the Preference lookup that
            // follows.
            string identityId = identity.getID();

            //Get the user's preference
            aml = @"
				<AML>
					<Item type='Preference' action='get' select='id'>
						<identity_id>{0}</identity_id>
						<Relationships>
							<Item type='CE_MainPreferences' action='get'></Item>
						</Relationships>
					</Item>
				</AML>
			";

            // Preferences are looked up by identity_id, and their CE_MainPreferences relationships
            // come back nested in the same reply.
            Item getPreferences = callContext.newItem();
            getPreferences.loadAML(string.Format(aml, identityId));

            getPreferences = getPreferences.apply();
            Item prefMainPref = null;
            // An Innovator get that finds nothing returns an error item, so a user without a
            // Preference falls through and the method returns null.
            if (!getPreferences.isError())
            {
                Item mainPref = getPreferences.getItemsByXPath("Relationships/Item[@type='CE_MainPreferences']");
                // Only exactly one row is accepted. With zero or several rows, callers see null
                // and neither reuse nor store a session id.
                if (mainPref.getItemCount() == 1)
                {
                    prefMainPref = mainPref;

                }
            }

            return prefMainPref;
        }

        /// <summary>
        /// Stores the license string in the static field for every later session request in this
        /// process. The last call wins.
        /// </summary>
        public static void setFeatureLicense(string featureLicense)
        {
            _featureLicense = featureLicense;
        }


		/// <summary>
		/// Returns the cloud session id as a plain result. A cached id in CE_MainPreferences is
		/// reused while it has not expired; otherwise a new session is opened and the id and expiry
		/// are written back. Set check_existing_session to "0" to skip the cache, as
		/// CE_MakeRequestToCloud does after the cloud reports an expired session.
		/// </summary>
		public static Item CE_GetSessionId(Item callContext)
		{
			Innovator inn = callContext.getInnovator();
			string sessionId = "";
			string expirationTs = "";

			// The property defaults to "1", so plain callers such as
			// applyMethod("CE_GetSessionId", "") always try the cache first.
			bool checkExistingSession = callContext.getProperty("check_existing_session", "1") == "1";
			bool newSessionNeeded = true;

			// The preference item is needed on both paths: first to read the cached session, then
			// to save a new one.
			Item prefMainPref = GetPreferenceItem(callContext);

			if (checkExistingSession && prefMainPref != null)
			{
				sessionId = prefMainPref.getProperty("session_id", "");
				expirationTs = prefMainPref.getProperty("session_expiration_ts", "");

				// Both values must be present. A session id without an expiry, or the other way
				// round, forces a new session.
				if (!string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(expirationTs))
				{
					// The stored expiry is parsed and compared with UtcNow. For example, an expiry
					// one hour in the future keeps the cached id; one a minute in the past
					// requests a new session.
					DateTime expiration = DateTime.Parse(expirationTs);
					if (DateTime.UtcNow < expiration)
					{
						//OK (no need for new session id)
						newSessionNeeded = false;
					}
				}
			}

			if (newSessionNeeded)
			{
                // Reached when the cache was skipped, empty or expired. Any error from opening the
                // session is returned to the caller unchanged.
                Item cloudRequest = GenerateNewSession(callContext);
                if (cloudRequest.isError())
                {
                    return inn.newError(cloudRequest.getErrorString());
                }

                //Convert the session response to an Innovator-friendly response.
                XmlDocument cloudResponseDoc = new XmlDocument();
				// With no resolver, the parser does not fetch external resources that the response
				// might reference.
				cloudResponseDoc.XmlResolver = null;
				cloudResponseDoc.LoadXml(cloudRequest.getResult());

				// The id is taken only when exactly one session_id node exists. Otherwise
				// sessionId keeps its earlier value, which may be the expired cached id or an
				// empty string.
				XmlNodeList sessionNodes = cloudResponseDoc.SelectNodes("Authentication/Session/session_id");
				if (sessionNodes.Count == 1)
				{
					sessionId = sessionNodes[0].InnerText;
				}

				// The expiry follows the same one-node rule. When it is missing, the cached expiry
				// is not overwritten.
				XmlNodeList expirationNodes = cloudResponseDoc.SelectNodes("Authentication/Session/expiration_ts");
				if (expirationNodes.Count == 1)
				{
					expirationTs = expirationNodes[0].InnerText;
				}

				// Without a preference item nothing is cached, so every call from that user opens
				// a fresh cloud session.
				if (prefMainPref != null)
				{
					//Save to CE_MainPreferences
					int lockStatus = prefMainPref.getLockStatus();
					// The item starts with action "get". For any lock status other than 0 or 1 the
					// action stays "get", so the apply below only reads the item and nothing is
					// saved.
					Item editMainPref = callContext.newItem("CE_MainPreferences", "get");
					editMainPref.setID(prefMainPref.getID());

					if (lockStatus == 0) editMainPref.setAction("edit"); //Not locked.
					if (lockStatus == 1) editMainPref.setAction("update"); //Locked by me.

					// Only non-empty values are written, so a reply missing one element leaves
					// that stored field as it was.
					if (!string.IsNullOrEmpty(sessionId))
					{
						editMainPref.setProperty("session_id", sessionId);
					}
					if (!string.IsNullOrEmpty(expirationTs))
					{
						// ConvertToNeutral turns the cloud's date text into Innovator's neutral
						// date format before storing it. That stored form is what DateTime.Parse
						// reads on the next call.
						editMainPref.setProperty("session_expiration_ts", inn.getI18NSessionContext().ConvertToNeutral(expirationTs, "date", null));
					}

					// A failed save is returned as an error, even though a session id was already
					// obtained.
					editMainPref = editMainPref.apply();
					if (editMainPref.isError())
					{
						return inn.newError(editMainPref.getErrorString());
					}
				}

			}

            //Overwrite result - we just want session ID back.
			return callContext.getInnovator().newResult(sessionId);
		}

		/// <summary>
		/// Returns the cloud base URL from the Variable named CE_SolrURL, or the built-in default
		/// when the variable is missing or empty. It never returns an error, so every caller always
		/// gets some base URL.
		/// </summary>
		public static Item CE_GetSolrUrl(Item callContext)
		{
			string defaultValue = "https://cecloud.example";
			string value = defaultValue;

            Item variable = callContext.newItem("Variable", "get");
            variable.setProperty("name", "CE_SolrURL");

            variable = variable.apply();
            // A failed Variable get, including one that finds no such variable, keeps the default.
            if (!variable.isError())
            {
                value = variable.getProperty("value", defaultValue);
                // A variable that exists but has an empty value also falls back to the default.
                if (string.IsNullOrEmpty(value))
                {
                    value = defaultValue;
                }
            }

            return callContext.getInnovator().newResult(value);
		}

		/// <summary>
		/// Returns the value of the CE_BatchItemCount Variable as text, or an error when the
		/// variable cannot be read. CE_CreateNewSync and CE_SendSyncBatch pass the result to
		/// int.Parse, so an empty or non-numeric value throws there.
		/// </summary>
		public static Item CE_GetBatchItemCount(Item callContext)
		{
			Innovator inn = callContext.getInnovator();

			Item variable = callContext.newItem("Variable", "get");
            variable.setProperty("name", "CE_BatchItemCount");

            variable = variable.apply();
            if (variable.isError())
            {
				return inn.newError(variable.getErrorString());
            }
            // A missing value becomes an empty string instead of an error.
            string value = variable.getProperty("value", "");

            return callContext.getInnovator().newResult(value);
		}

		/// <summary>
		/// Loads the CE_Settings item (at most one record) together with at most one matching
		/// CE_Settings_ItemType row and all of that row's lifecycle, property and relationship
		/// maps. Rows are ordered by local_type_priority, so the lowest value wins when several
		/// match. The reply is returned raw; CE_GetFormattedSettings reshapes it.
		/// </summary>
		public static Item CE_GetSettingsByCloudType(Item callContext)
	    {
			// When no cloud type is given, "*" is used as the pattern for the like condition on
			// cloud_itemtype.
			string cloudType = callContext.getProperty("cloud_itemtype", "*");
			string localItemType = callContext.getProperty("local_itemtype", "");


			string values = @"
                <AML>
                  <Item type='CE_Settings' action='get' select='hide_red_manufacturers, hide_red_mfr_part, one_to_one_linkage_to_mfr_part' maxRecords='1'>
                    <Relationships>
                      <Item type='CE_Settings_ItemType' action='get' select='cloud_itemtype, local_itemtype, local_type_priority' orderBy='local_type_priority' maxRecords='1'>
                        <cloud_itemtype condition='like'>{0}</cloud_itemtype>
                        <local_itemtype>
                          <Item type='ItemType' action='get' select='name, label, label_plural'>
                            {1}
                          </Item>
                        </local_itemtype>
                        <Relationships>
                          <Item type='CE_Settings_ItemType_LCSMap' action='get' select='cloud_lifecycle_state, local_lifecycle, local_lifecycle_state'>
                            <local_lifecycle_state>
                              <Item type='Life Cycle State' action='get' select='name'></Item>
                            </local_lifecycle_state>
                          </Item>
                          <Item type='CE_Settings_ItemType_PropMap' action='get' select='cloud_property, local_property'>
                            <local_property>
                              <Item type='Property' action='get' select='name, data_source'></Item>
                            </local_property>
                          </Item>
                          <Item type='CE_Settings_ItemType_RelMap' action='get' select='cloud_relationship, local_relationship'>
                            <local_relationship>
                              <Item type='ItemType' action='get' select='name'></Item>
                            </local_relationship>
                          </Item>
                        </Relationships>
                      </Item>
                    </Relationships>
                  </Item>
                </AML>";

            // With no local type, {1} becomes empty, so the nested ItemType get has no criteria
            // and any local ItemType qualifies.
            if (string.IsNullOrEmpty(localItemType))
            {
                // SecurityElement.Escape replaces quotes, ampersands and angle brackets, so a type
                // name containing them cannot break the AML.
                values = string.Format(values, System.Security.SecurityElement.Escape(cloudType), "");
            } 
            else
            {
                // With a local type, a name criterion is placed inside the nested ItemType get, so
                // only a row mapped to that local ItemType matches.
                values = string.Format(values, System.Security.SecurityElement.Escape(cloudType), "<name>" + System.Security.SecurityElement.Escape(localItemType) + "</name>");
            }

			// The loaded AML decides what is queried; the "CE_Settings" type passed to newItem is
			// replaced by it.
			Item itemTypePm = callContext.newItem("CE_Settings");
			itemTypePm.loadAML(values);
			itemTypePm = itemTypePm.apply();
			return itemTypePm;
	    }

	    /// <summary>
	    /// Flattens the settings for one cloud type into a "Settings" item. It carries the three
	    /// flags, the resolved cloud_itemtype, and relationships named "Property Mapping",
	    /// "Relationship Mapping" and "LCS Mapping". Each mapping stores a local Property or
	    /// ItemType under a fixed key with the local name in a "name" attribute. Other methods read
	    /// it as getPropertyAttribute("ce_object_id", "name").
	    /// </summary>
	    public static Item CE_GetFormattedSettings(Item callContext)
	    {
			Innovator inn = callContext.getInnovator();
			string cloudType = callContext.getProperty("cloud_itemtype", "*");
			string localItemType = callContext.getProperty("local_itemtype", "");
			
			Item settingsItem = callContext.newItem("ItemType", "CE_GetSettingsByCloudType");
			settingsItem.setProperty("cloud_itemtype", cloudType);
	        // The local filter is passed only when given. Otherwise the query matches any local
	        // ItemType.
	        if (!string.IsNullOrEmpty(localItemType))
	        {
				settingsItem.setProperty("local_itemtype", localItemType);
	        }
			settingsItem = settingsItem.apply();
		    if (settingsItem.isError())
		    {
				return inn.newError(settingsItem.getErrorString());
		    }

            // The item is never applied; it only carries values back to the caller.
            Item formattedSettings = callContext.newItem("Settings");
            // The stored property hide_red_mfr_part is exposed under the key
            // hide_red_manufacturer_parts. All three flags default to "0".
            formattedSettings.setProperty("hide_red_manufacturer_parts", settingsItem.getProperty("hide_red_mfr_part", "0"));
            formattedSettings.setProperty("hide_red_manufacturers", settingsItem.getProperty("hide_red_manufacturers", "0"));
            formattedSettings.setProperty("one_to_one_linkage_to_mfr_part", settingsItem.getProperty("one_to_one_linkage_to_mfr_part", "0"));

            Item settingsTypeItem = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']");
            // With no single matching type row, the result holds only the three flags. Callers
            // that read mappings then get empty or null names.
            if (settingsTypeItem.getItemCount() == 1)
            {
                // cloudType is replaced with the matched row's own value, so a "*" request
                // resolves to a concrete type before the switch. For example, a request with "*"
                // and local type Manufacturer picks the Manufacturer case.
                cloudType = settingsTypeItem.getProperty("cloud_itemtype", "");
                formattedSettings.setProperty("cloud_itemtype", cloudType);

                Item localItemTypeItem = settingsTypeItem.getPropertyItem("local_itemtype");
                string name = localItemTypeItem.getProperty("name");
                string label = localItemTypeItem.getProperty("label");
                string labelPlural = localItemTypeItem.getProperty("label_plural");
                // The local ItemType is nested as an item and also copied into name, label and
                // label_plural attributes, so callers can read the local type name without opening
                // the nested item.
                formattedSettings.setPropertyItem("local_itemtype", localItemTypeItem);
                formattedSettings.setPropertyAttribute("local_itemtype", "name", name);
                formattedSettings.setPropertyAttribute("local_itemtype", "label", label);
                formattedSettings.setPropertyAttribute("local_itemtype", "label_plural", labelPlural);

                formattedSettings.setProperty("local_type_priority", settingsTypeItem.getProperty("local_type_priority", ""));
                formattedSettings.setProperty("last_synch_status", settingsTypeItem.getProperty("last_synch_status", ""));
                formattedSettings.setProperty("last_synch_date", settingsTypeItem.getProperty("last_synch_date", ""));

                // Each case looks up PropMap or RelMap rows by their cloud-side label and stores
                // the linked local item under a fixed key. Cloud types not listed here get no
                // mapping relationships.
                switch (cloudType)
                {
                    case "Manufacturer":
                        {
                            // The XPath filters PropMap rows on the text of their cloud_property
                            // child and returns the nested local Property item.
                            Item prmMfr_objectId = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Object ID']/local_property/Item");
                            Item prmMfr_ceSource = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Source']/local_property/Item");
                            Item prmMfr_MfrName = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Mfr Name']/local_property/Item");

                            // The Mfr Name label can match two rows. The first match becomes
                            // mfr_name_1 and the second becomes mfr_name_2, in the order the query
                            // returned them.
                            Item prmMfrName1 = prmMfr_MfrName.getItemByIndex(0);
                            Item prmMfrName2 = prmMfr_MfrName.getItemByIndex(1);

                            string prmMfr_objectIdName = prmMfr_objectId.getProperty("name");
                            string prmMfr_ceSourceName = prmMfr_ceSource.getProperty("name");
                            string prmMfrName1Name = prmMfrName1.getProperty("name");
                            string prmMfrName2Name = prmMfrName2.getProperty("name");

                            // One "Property Mapping" relationship holds all mapped properties of
                            // this type. The hooks read it through the XPath
                            // Relationships/Item[@type='Property Mapping'].
                            Item formattedPropMap = callContext.newItem("Property Mapping");
                            formattedPropMap.setPropertyItem("ce_object_id", prmMfr_objectId);
                            formattedPropMap.setPropertyAttribute("ce_object_id", "name", prmMfr_objectIdName);

                            formattedPropMap.setPropertyItem("ce_source", prmMfr_ceSource);
                            formattedPropMap.setPropertyAttribute("ce_source", "name", prmMfr_ceSourceName);

                            formattedPropMap.setPropertyItem("mfr_name_1", prmMfrName1);
                            formattedPropMap.setPropertyAttribute("mfr_name_1", "name", prmMfrName1Name);

                            formattedPropMap.setPropertyItem("mfr_name_2", prmMfrName2);
                            formattedPropMap.setPropertyAttribute("mfr_name_2", "name", prmMfrName2Name);

                            formattedSettings.addRelationship(formattedPropMap);
                        }
                        break;
                    case "Manufacturer Part":
                        {
                            // Manufacturer Part uses seven labels. The mfr_item key names the
                            // local property that points to the manufacturer item, which
                            // CE_CreateNewSync and CE_OnChangeMPRStateToApproved use.
                            Item prmMfrPart_objectId = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Object ID']/local_property/Item");
                            Item prmMfrPart_ceSource = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Source']/local_property/Item");
                            Item prmMfrPart_mfrPartNumber = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Mfr Part Number']/local_property/Item");
                            Item prmMfrPart_ceMfrPartNumber = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Mfr Part Number']/local_property/Item");
                            Item prmMfrPart_partName = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Part Name']/local_property/Item");
                            Item prmMfrPart_partDescription = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Part Description']/local_property/Item");
                            Item prmMfrPart_mfrItem = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Mfr Item']/local_property/Item");

                            string prmMfrPart_objectIdName = prmMfrPart_objectId.getProperty("name");
                            string prmMfrPart_ceSourceName = prmMfrPart_ceSource.getProperty("name");
                            string prmMfrPart_mfrPartNumberName = prmMfrPart_mfrPartNumber.getProperty("name");
                            string prmMfrPart_ceMfrPartNumberName = prmMfrPart_ceMfrPartNumber.getProperty("name");
                            string prmMfrPart_partNameName = prmMfrPart_partName.getProperty("name");
                            string prmMfrPart_partDescriptionName = prmMfrPart_partDescription.getProperty("name");
                            string prmMfrPart_mfrItemName = prmMfrPart_mfrItem.getProperty("name");

                            Item formattedPropMap = callContext.newItem("Property Mapping");
                            formattedPropMap.setPropertyItem("ce_object_id", prmMfrPart_objectId);
                            formattedPropMap.setPropertyAttribute("ce_object_id", "name", prmMfrPart_objectIdName);

                            formattedPropMap.setPropertyItem("ce_source", prmMfrPart_ceSource);
                            formattedPropMap.setPropertyAttribute("ce_source", "name", prmMfrPart_ceSourceName);

                            formattedPropMap.setPropertyItem("mfr_part_number", prmMfrPart_mfrPartNumber);
                            formattedPropMap.setPropertyAttribute("mfr_part_number", "name", prmMfrPart_mfrPartNumberName);

                            formattedPropMap.setPropertyItem("ce_mfr_part_number", prmMfrPart_ceMfrPartNumber);
                            formattedPropMap.setPropertyAttribute("ce_mfr_part_number", "name", prmMfrPart_ceMfrPartNumberName);

                            formattedPropMap.setPropertyItem("part_name", prmMfrPart_partName);
                            formattedPropMap.setPropertyAttribute("part_name", "name", prmMfrPart_partNameName);

                            formattedPropMap.setPropertyItem("part_description", prmMfrPart_partDescription);
                            formattedPropMap.setPropertyAttribute("part_description", "name", prmMfrPart_partDescriptionName);

                            formattedPropMap.setPropertyItem("mfr_item", prmMfrPart_mfrItem);
                            formattedPropMap.setPropertyAttribute("mfr_item", "name", prmMfrPart_mfrItemName);

                            formattedSettings.addRelationship(formattedPropMap);
                        }
                        break;
                    // Manufacturer Part Request needs nine mappings, including the manufacturer
                    // link and the cloud manufacturer object id. CE_OnChangeMPRStateToApproved
                    // reads these to build a new manufacturer part.
                    case "Manufacturer Part Request":
                        {
                            Item prmMpr_objectId = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Object ID']/local_property/Item");
                            Item prmMpr_ceSource = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Source']/local_property/Item");
                            Item prmMpr_mfr = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Manufacturer']/local_property/Item");
                            Item prmMpr_mfrName = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Mfr Name']/local_property/Item");
                            Item prmMpr_mfrPartNum = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Mfr Part Number']/local_property/Item");
                            Item prmMpr_ceMfrPartNum = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Mfr Part Number']/local_property/Item");
                            Item prmMpr_partName = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Part Name']/local_property/Item");
                            Item prmMpr_partDesc = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Part Description']/local_property/Item");
                            Item prmMpr_mfrObjectId = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='CE Mfr Object ID']/local_property/Item");

                            string prmMpr_objectIdName = prmMpr_objectId.getProperty("name");
                            string prmMpr_ceSourceName = prmMpr_ceSource.getProperty("name");
                            string prmMpr_mfrPropName = prmMpr_mfr.getProperty("name");
                            string prmMpr_mfrNameName = prmMpr_mfrName.getProperty("name");
                            string prmMpr_mfrPartNumName = prmMpr_mfrPartNum.getProperty("name");
                            string prmMpr_ceMfrPartNumName = prmMpr_ceMfrPartNum.getProperty("name");
                            string prmMpr_partNameName = prmMpr_partName.getProperty("name");
                            string prmMpr_partDescName = prmMpr_partDesc.getProperty("name");
                            string prmMpr_mfrObjectIdName = prmMpr_mfrObjectId.getProperty("name");

                            Item formattedPropMap = callContext.newItem("Property Mapping");
                            formattedPropMap.setPropertyItem("ce_object_id", prmMpr_objectId);
                            formattedPropMap.setPropertyAttribute("ce_object_id", "name", prmMpr_objectIdName);

                            formattedPropMap.setPropertyItem("ce_source", prmMpr_ceSource);
                            formattedPropMap.setPropertyAttribute("ce_source", "name", prmMpr_ceSourceName);

                            formattedPropMap.setPropertyItem("manufacturer", prmMpr_mfr);
                            formattedPropMap.setPropertyAttribute("manufacturer", "name", prmMpr_mfrPropName);

                            formattedPropMap.setPropertyItem("mfr_name", prmMpr_mfrName);
                            formattedPropMap.setPropertyAttribute("mfr_name", "name", prmMpr_mfrNameName);

                            formattedPropMap.setPropertyItem("mfr_part_number", prmMpr_mfrPartNum);
                            formattedPropMap.setPropertyAttribute("mfr_part_number", "name", prmMpr_mfrPartNumName);

                            formattedPropMap.setPropertyItem("ce_mfr_part_number", prmMpr_ceMfrPartNum);
                            formattedPropMap.setPropertyAttribute("ce_mfr_part_number", "name", prmMpr_ceMfrPartNumName);

                            formattedPropMap.setPropertyItem("part_name", prmMpr_partName);
                            formattedPropMap.setPropertyAttribute("part_name", "name", prmMpr_partNameName);

                            formattedPropMap.setPropertyItem("part_description", prmMpr_partDesc);
                            formattedPropMap.setPropertyAttribute("part_description", "name", prmMpr_partDescName);

                            formattedPropMap.setPropertyItem("ce_mfr_object_id", prmMpr_mfrObjectId);
                            formattedPropMap.setPropertyAttribute("ce_mfr_object_id", "name", prmMpr_mfrObjectIdName);

                            formattedSettings.addRelationship(formattedPropMap);
                        }
                        break;
                    // Internal Part Request maps one property (the existing part) and one
                    // relationship type. CE_OnChangeIPRStateToApproved uses them to find linked
                    // requests.
                    case "Internal Part Request":
                        {

                            Item prmIpr_ExistingPart = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_PropMap' and cloud_property='Existing Part']/local_property/Item");
                            Item relIpr_Relationship = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_RelMap' and cloud_relationship='IPR Relationship']/local_relationship/Item");

                            string prmIpr_ExistingPart_Name = prmIpr_ExistingPart.getProperty("name");
                            string relIpr_Relationship_Name = relIpr_Relationship.getProperty("name");

                            Item formattedPropMap = callContext.newItem("Property Mapping");
                            formattedPropMap.setPropertyItem("existing_part", prmIpr_ExistingPart);
                            formattedPropMap.setPropertyAttribute("existing_part", "name", prmIpr_ExistingPart_Name);
                            formattedSettings.addRelationship(formattedPropMap);

                            Item formattedRelMap = callContext.newItem("Relationship Mapping");
                            formattedRelMap.setPropertyItem("ipr_relationship", relIpr_Relationship);
                            formattedRelMap.setPropertyAttribute("ipr_relationship", "name", relIpr_Relationship_Name);
                            formattedSettings.addRelationship(formattedRelMap);
                        }
                        break;
                    // Part maps only the relationship type used to attach manufacturer parts to a
                    // part.
                    case "Part":
                        {

                            Item relParts = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_RelMap' and cloud_relationship='Part AML Relationship']/local_relationship/Item");
                            string relPartsName = relParts.getProperty("name");
                            Item formattedRelMap = callContext.newItem("Relationship Mapping");
                            formattedRelMap.setPropertyItem("part_aml_relationship", relParts);
                            formattedRelMap.setPropertyAttribute("part_aml_relationship", "name", relPartsName);
                            formattedSettings.addRelationship(formattedRelMap);
                        }
                        break;
                }
                // Only these two cloud types get lifecycle maps, so CE_GetLifeCycleMappedState
                // returns an empty status for every other type.
                if (cloudType == "Manufacturer" || cloudType == "Manufacturer Part")
                {
                    Item relLcsMapping = callContext.newItem("LCS Mapping");
                    Item lcsSettingsItems = settingsItem.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/Relationships/Item[@type='CE_Settings_ItemType_LCSMap']");
                    for (int i = 0; i < lcsSettingsItems.getItemCount(); i++)
                    {
                        Item lcsSettingsItem = lcsSettingsItems.getItemByIndex(i);
                        // keyed_name attributes give display names, so each LCS row holds state
                        // names, not ids. CE_GetLifeCycleMappedState later compares them with a
                        // state name.
                        string localLifecycle = lcsSettingsItem.getPropertyAttribute("local_lifecycle", "keyed_name");
                        string localState = lcsSettingsItem.getPropertyAttribute("local_lifecycle_state", "keyed_name");
                        string cloudState = lcsSettingsItem.getProperty("cloud_lifecycle_state");

                        // One "LCS" relationship is added per lifecycle map row, in the order the
                        // rows were returned.
                        Item relLcs = callContext.newItem("LCS");
                        relLcs.setProperty("local_lifecycle_name", localLifecycle);
                        relLcs.setProperty("local_lifecycle_state", localState);
                        relLcs.setProperty("cloud_lifecycle_state", cloudState);
                        relLcsMapping.addRelationship(relLcs);
                    }

                    formattedSettings.addRelationship(relLcsMapping);
                }
            }

            return formattedSettings;
	    }

	    /// <summary>
	    /// Turns a local lifecycle state name into a one-letter cloud status. It gets the formatted
	    /// settings for the cloud and local types, finds the LCS row whose local state name
	    /// matches, and maps Green, Yellow and Red to G, Y and R. Any other value, or no matching
	    /// row, gives an empty result.
	    /// </summary>
	    public static Item CE_GetLifeCycleMappedState(Item callContext)
        {
            Innovator inn = callContext.getInnovator();
	        string cloudItemType = callContext.getProperty("cloud_itemtype", "");
            string localItemType = callContext.getProperty("local_itemtype", "");
            string localState = callContext.getProperty("life_cycle_state", "");

            Item formattedSettingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
            formattedSettingsItem.setProperty("cloud_itemtype", cloudItemType);
            formattedSettingsItem.setProperty("local_itemtype", localItemType);

	        // Settings errors are passed back. This is the only case where the method returns an
	        // error.
	        formattedSettingsItem = formattedSettingsItem.apply();
            if (formattedSettingsItem.isError())
            {
                return inn.newError(formattedSettingsItem.getErrorString());
            }

            // The state name is compared as text with the local_lifecycle_state value from the LCS
            // rows. For example, if the rows map state "Released" to "Green", passing "Released"
            // finds that row.
            Item getLcsItem = formattedSettingsItem.getItemsByXPath("Relationships/Item[@type='LCS Mapping']/Relationships/Item[@type='LCS' and local_lifecycle_state='" + localState + "']");
	        // When no row matches, the empty default makes the switch below fall through, so the
	        // result is an empty string.
	        string cloudState = getLcsItem.getProperty("cloud_lifecycle_state", "");
            string cloudLifeCycleState = "";
            // Example: cloud state "Yellow" becomes "Y". A mapped value spelled any other way,
            // such as "yellow", yields an empty status because the comparison is case-sensitive.
            switch (cloudState)
            {
                case "Green":
                    cloudLifeCycleState = "G";
                    break;
                case "Yellow":
                    cloudLifeCycleState = "Y";
                    break;
                case "Red":
                    cloudLifeCycleState = "R";
                    break;
            }
            
            return inn.newResult(cloudLifeCycleState);
        }

		/// <summary>
		/// Fetches one cloud part by id. It sends a Solr-style query for that id and turns the
		/// QueryReply into a CECloudResponse AML item, with header fields as properties and each
		/// result field as a "Field" relationship.
		/// </summary>
		public static Item CE_GetPart(Item callContext)
		{
		    Innovator inn = callContext.getInnovator();
		    string partId = callContext.getProperty("part_id", "");
		    
            // The session id is fetched before the URL. Either may trigger a cloud call of its own
            // when a new session is needed.
            Item sessionIdItem = inn.applyMethod("CE_GetSessionId", "");
		    string sessionId = sessionIdItem.getResult();
		    
		    Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
		    string solrUrl = solrUrlItem.getResult();
		    // The query endpoint path is appended to the configured base URL, which is also the
		    // check CE_MakeRequestToCloud applies.
		    string qcUrl = string.Format("{0}/ce/getPart/query", solrUrl);

		    // The query sits in XML element text, so "&" is written as "&amp;" and %3A is the
		    // URL-encoded colon between field and value. Up to 20 rows are asked for.
		    string qcRequest = @"
				<Query lang='EN'>
					<SessionId>{0}</SessionId>
					<Criteria>
						<solr_query>q=id%3A{1}&amp;rows=20&amp;echoParams=all</solr_query>
					</Criteria>
				</Query>";
		    // The part id is placed as given after "id:" in the query.
		    qcRequest = string.Format(qcRequest, sessionId, partId);

            //CE_MakeRequestToCloud Body
            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            cloudRequest.setProperty("service_url", qcUrl);
            cloudRequest.setProperty("payload", qcRequest);
            cloudRequest = cloudRequest.apply();
		    // Errors from CE_MakeRequestToCloud already carry the cloud's message or the rejection
		    // of the URL.
		    if (cloudRequest.isError())
		    {
				return inn.newError(cloudRequest.getErrorString());
		    }

            //Load transform
            XmlDocument cloudResponseDoc = new XmlDocument();
            // No resolver is set, so loading the reply does not fetch external resources.
            cloudResponseDoc.XmlResolver = null;
            XslCompiledTransform transformer = new XslCompiledTransform();
            cloudResponseDoc.LoadXml(cloudRequest.getResult());
            // Header children become properties named after the elements. Each child of a
            // Results/Row becomes a Field item with the element name, its title attribute and its
            // text.
            StringReader xslReader = new StringReader(@"
				<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
					<xsl:output omit-xml-declaration='yes' encoding='UTF-8' indent='yes'/>
					<xsl:template match='/QueryReply'>
						<AML>
							<Item type='CECloudResponse'>
								<xsl:apply-templates select='./Header/*' />
								<Relationships>
									<xsl:apply-templates select='./Results/Row/*' />
								</Relationships>
							</Item>
						</AML>
					</xsl:template>
					<xsl:template match='/QueryReply/Header/*'>
						<xsl:element name='{name()}'>
							<xsl:value-of select='current()' />
						</xsl:element>
					</xsl:template>
					<xsl:template match='/QueryReply/Results/Row/*'>
						<Item type='Field'>
							<name>
								<xsl:value-of select='name()' />
							</name>
							<title>
								<xsl:value-of select='@title' />
							</title>
							<value>
								<xsl:value-of select='current()' />
							</value>
						</Item>
					</xsl:template>
				</xsl:stylesheet>");

            // The transform writes UTF-8 bytes into the memory stream.
            MemoryStream myMemStr = new MemoryStream();
            transformer.Load(XmlReader.Create(xslReader));
            transformer.Transform(cloudResponseDoc, null, myMemStr);

            //To convert the MemoryStream to a string use:
            myMemStr.Flush();
            // Rewinding to the start is needed, because after the transform the position is at the
            // end and ReadToEnd would return nothing.
            myMemStr.Position = 0;
            StreamReader sr = new StreamReader(myMemStr);
            string output = sr.ReadToEnd();

            Item outItem = callContext.newItem();
            // loadAML parses the transformed text, so the returned item is the CECloudResponse
            // item built by the stylesheet.
            outItem.loadAML(output);

            return outItem;
		}
        

		/// <summary>
		/// Lists part types and their categories. It asks the home page query for zero rows, so the
		/// reply holds only facet pivot data, with red manufacturers and parts left out. The pivots
		/// are turned into PartType relationships with repeated part_category properties.
		/// </summary>
		public static Item CE_GetPartTypes(Item callContext)
		{
		    Innovator inn = callContext.getInnovator();
		    
            Item sessionIdItem = inn.applyMethod("CE_GetSessionId", "");
		    string sessionId = sessionIdItem.getResult();

            Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
		    string solrUrl = solrUrlItem.getResult();
		    string qcUrl = string.Format("{0}/ce/getHomePage/query", solrUrl);

		    // rows=0 returns no result rows. The two red flags are sent as the literal text False.
		    string qcRequest = @"
				<Query>
					<SessionId>{0}</SessionId>
					<Criteria>
						<solr_query>rows=0</solr_query>
						<red_mfr_name_included>False</red_mfr_name_included>
						<red_mfr_part_included>False</red_mfr_part_included>
					</Criteria>
				</Query>";
		    qcRequest = string.Format(qcRequest, sessionId);
            
            //CE_MakeRequestToCloud Body
            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            cloudRequest.setProperty("service_url", qcUrl);
            cloudRequest.setProperty("payload", qcRequest);
            cloudRequest = cloudRequest.apply();
            
		    if (cloudRequest.isError())
		    {
				return inn.newError(cloudRequest.getErrorString());
		    }

            XmlDocument cloudResponseDoc = new XmlDocument();
            cloudResponseDoc.XmlResolver = null;
            XslCompiledTransform transformer = new XslCompiledTransform();
            cloudResponseDoc.LoadXml(cloudRequest.getResult());
            // For each PartType pivot, the name is the text of its first child element (XSLT 1.0
            // value-of takes the first node), and each PartCategory child becomes a part_category
            // element.
            StringReader xslReader = new StringReader(@"
				<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
					<xsl:output omit-xml-declaration='yes' encoding='UTF-8' indent='yes'/>
					<xsl:template match='/QueryReply'>
						<AML>
							<Item type='CECloudResponse'>
								<xsl:apply-templates select='./Header/*'/>
								<Relationships>
									<xsl:apply-templates select='./FacetPivots/PartType'/>
								</Relationships>
							</Item>
						</AML>
					</xsl:template>
					<xsl:template match='/QueryReply/Header/*'>
						<xsl:element name='{name()}'>
							<xsl:value-of select='current()'/>
						</xsl:element>
					</xsl:template>
					<xsl:template match='/QueryReply/FacetPivots/PartType'>
						<Item type='PartType'>
							<name>
								<xsl:value-of select='./*'/>
							</name>
							<xsl:apply-templates select='./PartCategory/*'/>
						</Item>
					</xsl:template>
					<xsl:template match='/QueryReply/FacetPivots/PartType/PartCategory/*'>
						<xsl:element name='part_category'>
							<xsl:value-of select='current()'/>
						</xsl:element>
					</xsl:template>
				</xsl:stylesheet>");

            MemoryStream myMemStr = new MemoryStream();
            transformer.Load(XmlReader.Create(xslReader));
            transformer.Transform(cloudResponseDoc, null, myMemStr);

            //To convert the MemoryStream to a string use:
            myMemStr.Flush();
            // Rewinding is needed before ReadToEnd, as in the other transforms.
            myMemStr.Position = 0;
            StreamReader sr = new StreamReader(myMemStr);
            string output = sr.ReadToEnd();

            Item outItem = callContext.newItem();
            outItem.loadAML(output);

            return outItem;
		}


		/// <summary>
		/// Returns the values of one facet for the current search. It builds the same query text as
		/// CE_MakeCloudPartSearch (free text, compliance filters and the caller's Facet
		/// relationships) but asks for zero rows and the full value list of facet_name. The reply
		/// becomes a flat list of Facet items.
		/// </summary>
		public static Item CE_GetFacet(Item callContext)
		{
		    Innovator inn = callContext.getInnovator();

            string facetName = callContext.getProperty("facet_name", "");
		    
            Item sessionIdItem = inn.applyMethod("CE_GetSessionId", "");
		    string sessionId = sessionIdItem.getResult();
		    
		    Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
		    string solrUrl = solrUrlItem.getResult();
		    
            string searchParameters = "";

			string searchText = callContext.getProperty("search_text", "");
			// An empty search becomes q=*:* with the colon URL-encoded, which matches every
			// document.
			if (string.IsNullOrEmpty(searchText))
			{
				searchText = "q=*%3A*";
			}
			else
			{
				// UrlEncode turns spaces into '+' and encodes reserved characters. For example,
				// "op amp" becomes "q=op+amp".
				searchText = "q=" + System.Web.HttpUtility.UrlEncode(searchText);
			}
			string leadFree = callContext.getProperty("leadFree", "0");
			string euRohsCompliant = callContext.getProperty("euRohsCompliant", "0");
			string chinaRohsCompliant = callContext.getProperty("chinaRohsCompliant", "0");

			// Each compliance flag adds a filter only when it is exactly "1". Any other value,
			// including "true", adds nothing.
			searchParameters += searchText;
			if (leadFree == "1")
			{
				searchParameters += "&amp;fq=leadFree:(YES)";
			}
			if (euRohsCompliant == "1")
			{
				searchParameters += "&amp;fq=euRohsCompliant:(YES)";
			}
			if (chinaRohsCompliant == "1")
			{
				searchParameters += "&amp;fq=chinaRohsCompliant:(YES)";
			}

			// Each Facet relationship on the request adds one filter from its name attribute and
			// value property. Both parts are URL-encoded and the colon between them is left plain.
			// For example, name partType and value "Resistor" give "&amp;fq=partType:Resistor".
			Item facets = callContext.getRelationships("Facet");
			for (int i = 0, len = facets.getItemCount(); i < len; i++)
			{
				Item facet = facets.getItemByIndex(i);
			    var facetKey = facet.getAttribute("name");
				var facetValue = facet.getProperty("value");

				searchParameters += "&amp;fq=" + System.Web.HttpUtility.UrlEncode(facetKey) + ":" + System.Web.HttpUtility.UrlEncode(facetValue);
			}

            // rows=0 skips the results, and facet.limit=-1 asks for every value of the facet
            // instead of a capped list.
            searchParameters += string.Format("&amp;rows=0&amp;facet=on&amp;facet.limit=-1&amp;facet.field={0}", System.Web.HttpUtility.UrlEncode(facetName));

		    string qcUrl = string.Format("{0}/ce/levelOne/query", solrUrl);
		    string qcRequest = @"
				<Query lang='EN'>
					<SessionId>{0}</SessionId>
					<Criteria>
						<solr_query>{1}</solr_query>
					</Criteria>
				</Query>";
		    // searchParameters already uses "&amp;" for every separator, so the combined text
		    // stays well-formed XML once placed in solr_query.
		    qcRequest = string.Format(qcRequest, sessionId, searchParameters);
            
            //CE_MakeRequestToCloud Body
            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            cloudRequest.setProperty("service_url", qcUrl);
            cloudRequest.setProperty("payload", qcRequest);
            cloudRequest = cloudRequest.apply();

		    if (cloudRequest.isError())
		    {
				return inn.newError(cloudRequest.getErrorString());
		    }

            XmlDocument cloudResponseDoc = new XmlDocument();
            cloudResponseDoc.XmlResolver = null;
            XslCompiledTransform transformer = new XslCompiledTransform();
            cloudResponseDoc.LoadXml(cloudRequest.getResult());
            // Each child of Facets becomes a Facet item, with its element name as the name
            // attribute and its title, text value and uom attribute as properties.
            StringReader xslReader = new StringReader(@"
				<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
					<xsl:output omit-xml-declaration='yes' encoding='UTF-8' indent='yes'/>
					<xsl:template match='/QueryReply'>
						<AML>
							<xsl:apply-templates select='./Facets/*'/>
						</AML>
					</xsl:template>
					<xsl:template match='/QueryReply/Facets/*'>
						<Item type='Facet'>
							<xsl:attribute name='name'>
								<xsl:value-of select='name()'/>
							</xsl:attribute>
							<title>
								<xsl:value-of select='@title'/>
							</title>
							<value>
								<xsl:value-of select='current()'/>
							</value>
							<uom>
								<xsl:value-of select='@uom'/>
							</uom>
						</Item>
					</xsl:template>
				</xsl:stylesheet>");

            MemoryStream myMemStr = new MemoryStream();
            transformer.Load(XmlReader.Create(xslReader));
            transformer.Transform(cloudResponseDoc, null, myMemStr);

            //To convert the MemoryStream to a string use:
            myMemStr.Flush();
            myMemStr.Position = 0;
            StreamReader sr = new StreamReader(myMemStr);
            string output = sr.ReadToEnd();

			// indent='yes' puts line breaks and spaces between elements. Removing every CRLF and
			// the whitespace after it keeps that layout out of the values. Output that uses bare
			// LF line breaks is not changed by this pattern.
			output = Regex.Replace(output, @"\r\n\s*", String.Empty);
            Item outItem = callContext.newItem();
            outItem.loadAML(output);

            return outItem;
		}
		

		/// <summary>
		/// Query cloud for Manufacturers and return them as items
		/// </summary>
		/// <param name="callContext">Item holding an optional mfr_name filter; '*' acts as a wildcard</param>
		/// <returns></returns>
		public static Item CE_OnGetCloudManufacturers(Item callContext)
		{
			// The session id and base URL are fetched before the name filter is built.
			Innovator inn = callContext.getInnovator();
			Item sessionIdItem = inn.applyMethod("CE_GetSessionId", "");
			string sessionId = sessionIdItem.getResult();

			Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
			string solrUrl = solrUrlItem.getResult();
			string qcUrl = string.Format("{0}/ce/manufacturer", solrUrl);

			// An absent mfr_name becomes an empty string. With no '*', that still produces an
			// Equal criterion with empty text.
			string mfrName = callContext.getProperty("mfr_name", "");
			string mfrNameCriteria = "";
			string criteriaStr = "<mfr_name operator='{0}'>{1}</mfr_name>";
			// The name is split on '*' and empty pieces are dropped. The first piece is StartsWith
			// unless the name begins with '*', the last is EndsWith unless the name ends with '*',
			// and the rest are Contains. Examples: "Tex*Inst" gives StartsWith Tex and EndsWith
			// Inst; "*Tex*" gives Contains Tex; "*Tex" gives EndsWith Tex.
			if (mfrName.Contains("*"))
			{
				string[] parts = mfrName.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
				for(int i = 0; i < parts.Length; i++)
				{
					// Each piece is escaped before it goes into XML, so '&' or '<' in a name
					// cannot break the request.
					string mfrNameKey = System.Security.SecurityElement.Escape(parts[i]);
					if (i == 0 && mfrName[0] != '*')
					{
						mfrNameCriteria += String.Format(criteriaStr, "StartsWith", mfrNameKey);
					} else if (i == (parts.Length - 1) && mfrName[mfrName.Length -1] != '*')
					{
						mfrNameCriteria += String.Format(criteriaStr, "EndsWith", mfrNameKey);
					} else
					{
						mfrNameCriteria += String.Format(criteriaStr, "Contains", mfrNameKey);
					}
				}

			} else
			{
				// Without a wildcard the whole name must match exactly.
				mfrNameCriteria = String.Format(criteriaStr, "Equal", System.Security.SecurityElement.Escape(mfrName));
			}

			string qcRequest = @"
				<Update operation='Query'>
					<SessionId>{0}</SessionId>
					<Criteria>
						<Criterion>
							<id type='Integer' operator='GreaterThan'>0</id>
							{1}
						</Criterion>
					</Criteria>
				</Update>";
			// Criteria are empty only when the name was nothing but '*' characters. The query then
			// keeps just the id greater than 0 criterion, which selects every manufacturer.
			if (string.IsNullOrEmpty(mfrNameCriteria))
			{
				qcRequest = string.Format(qcRequest, sessionId, "");
			} else
			{
				qcRequest = string.Format(qcRequest, sessionId, mfrNameCriteria);
			}

			//CE_MakeRequestToCloud Body
			Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
			cloudRequest.setProperty("service_url", qcUrl);
			cloudRequest.setProperty("payload", qcRequest);
			// POST is also CE_MakeRequestToCloud's default; here it is set explicitly.
			cloudRequest.setProperty("http_method", "POST");
			cloudRequest = cloudRequest.apply();
			if (cloudRequest.isError())
			{
				return inn.newError(cloudRequest.getErrorString());
			}

            XmlDocument cloudResponseDoc = new XmlDocument();
            cloudResponseDoc.XmlResolver = null;
            XslCompiledTransform transformer = new XslCompiledTransform();
            cloudResponseDoc.LoadXml(cloudRequest.getResult());
            // Each Manufacturer under Update/ManufacturerList becomes a CE_CloudManufacturer item
            // whose id attribute is its id child. All its child elements are copied as properties
            // inside a Result element.
            StringReader xslReader = new StringReader(@"
				<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
					<xsl:output omit-xml-declaration='yes' encoding='UTF-8' indent='yes'/>
					<xsl:template match='/Update/ManufacturerList'>
						<Result>
							<xsl:apply-templates select='./Manufacturer'/>
						</Result>
					</xsl:template>
					<xsl:template match='/Update/ManufacturerList/Manufacturer'>
						<Item type='CE_CloudManufacturer'>
							<xsl:attribute name='id'>
								<xsl:value-of select='./id'/>
							</xsl:attribute>
							<xsl:apply-templates select='./*'/>
						</Item>
					</xsl:template>
					<xsl:template match='/Update/ManufacturerList/Manufacturer/*'>
						<xsl:element name='{name()}'>
							<xsl:value-of select='current()'/>
						</xsl:element>
					</xsl:template>
				</xsl:stylesheet>");

            MemoryStream myMemStr = new MemoryStream();
            transformer.Load(XmlReader.Create(xslReader));
            transformer.Transform(cloudResponseDoc, null, myMemStr);

            //To convert the MemoryStream to a string use:
            myMemStr.Flush();
            myMemStr.Position = 0;
            StreamReader sr = new StreamReader(myMemStr);
            string output = sr.ReadToEnd();

            Item outItem = callContext.newItem();
            outItem.loadAML(output);

            return outItem;
		}

		/// <summary>
		/// Sends one get, add, update or delete for a cloud Manufacturer or Manufacturer Part
		/// object and returns the raw cloud reply. It runs only under the Level 2 feature;
		/// otherwise it returns callContext unchanged and no cloud call is made. In every template,
		/// {0} is the session id, {1} the object id and {2} the status.
		/// </summary>
		public static Item CE_QueryCloudItem(Item callContext)
		{
		    Innovator inn = callContext.getInnovator();
			string updateOperation = callContext.getProperty("operation", "");
		    string cloudItemType = callContext.getProperty("cloud_itemtype", "");
		    string objectId = callContext.getProperty("object_id", "");
		    string status = callContext.getProperty("status", "");

		    // The session and base URL are fetched before the license check, so a Level 1 caller
		    // may still open a session here.
		    Item sessionIdItem = inn.applyMethod("CE_GetSessionId", "");
            string sessionId = sessionIdItem.getResult();
		    Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
            string solrUrl = solrUrlItem.getResult();
            
			// Every call consumes a license through CE_ValidateLicense, which tries the Level 2
			// feature first.
			Item validateLicense = callContext.newItem("ItemType", "CE_ValidateLicense");
			validateLicense = validateLicense.apply();
			if (validateLicense.isError())
			{
				return inn.newError(validateLicense.getErrorString());
			}
			
			string featureName = validateLicense.getProperty("feature_name", "");
			// The hooks that call this method treat the unchanged callContext as success, so under
			// Level 1 their cloud updates are skipped without an error.
			if (featureName != "Aras.CELevel2")
			{
				return callContext;
			}

			string url = "";
			string request = "";
			string httpMethod = "POST";
		    // For a cloud type other than these two, url and request stay empty.
		    // CE_MakeRequestToCloud then rejects the empty URL with an error.
		    switch (cloudItemType)
		    {
		        case "Manufacturer":
		            // Add, update and delete go to the list endpoint. Only get switches to the
		            // type-specific query endpoint inside the inner switch.
		            url = string.Format("{0}/ce/update/list", solrUrl);
		            // For an operation not listed, url stays at the list endpoint and request
		            // stays empty, so an empty body is posted.
		            switch (updateOperation)
		            {
		                case "get":
		                    url = string.Format("{0}/ce/update/mfrname", solrUrl);
							request = @"
								<Update operation='Query'>
									<SessionId>{0}</SessionId>
									<Criteria>
										<Criterion>
											<mfr_object_id>{1}</mfr_object_id>
										</Criterion>
									</Criteria>
								</Update>";

							break;
		                case "add":
							request = @"
								<Update>
									<SessionId>{0}</SessionId>
									<MfrName operation='Add'>
										<mfr_object_id>{1}</mfr_object_id>
										<mfr_status>{2}</mfr_status>
									</MfrName>
								</Update>";
		                    break;
		                case "update":
							request = @"
								<Update>
									<SessionId>{0}</SessionId>
									<MfrName operation='Update'>
										<mfr_object_id>{1}</mfr_object_id>
										<mfr_status>{2}</mfr_status>
									</MfrName>
								</Update>";
		                    break;
		                case "delete":
		                    request = @"
								<Update>
									<SessionId>{0}</SessionId>
									<MfrName operation='Delete'>
										<mfr_object_id>{1}</mfr_object_id>
										<mfr_status>{2}</mfr_status>
									</MfrName>
								</Update>";
		                    break;
		            }
		            break;
		        case "Manufacturer Part":
		            url = string.Format("{0}/ce/update/list", solrUrl);
		            switch (updateOperation)
		            {
		                case "get":
		                    url = string.Format("{0}/ce/update/mfrpart", solrUrl);
		                    request = @"
								<Update operation='Query'>
									<SessionId>{0}</SessionId>
									<Criteria>
										<Criterion>
											<mfr_part_object_id>{1}</mfr_part_object_id>
										</Criterion>
									</Criteria>
								</Update>";

							break;
		                case "add":
							request = @"
								<Update>
									<SessionId>{0}</SessionId>
									<MfrPart operation='Add'>
										<mfr_part_object_id>{1}</mfr_part_object_id>
										<mfr_part_status>{2}</mfr_part_status>
									</MfrPart>
								</Update>";
		                    break;
		                case "update":
							request = @"
								<Update>
									<SessionId>{0}</SessionId>
									<MfrPart operation='Update'>
										<mfr_part_object_id>{1}</mfr_part_object_id>
										<mfr_part_status>{2}</mfr_part_status>
									</MfrPart>
								</Update>";
		                    break;
		                case "delete":
		                    request = @"
								<Update>
									<SessionId>{0}</SessionId>
									<MfrPart operation='Delete'>
										<mfr_part_object_id>{1}</mfr_part_object_id>
										<mfr_part_status>{2}</mfr_part_status>
									</MfrPart>
								</Update>";
		                    break;
		            }
		            break;
		    }

		    // The get templates have no {2}, so the status argument is ignored for them.
		    request = string.Format(request, sessionId, objectId, status);
            
            //CE_MakeRequestToCloud Body
            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
		    cloudRequest.setProperty("service_url", url);
		    cloudRequest.setProperty("payload", request);
		    cloudRequest.setProperty("http_method", httpMethod);
            cloudRequest = cloudRequest.apply();
		    if (cloudRequest.isError())
		    {
				return inn.newError(cloudRequest.getErrorString());
		    }

            // The reply is returned as received. Callers only check it for errors.
            return cloudRequest;
		}

		/// <summary>
		/// Runs the main cloud part search. It builds Solr-style query text from free text, paging,
		/// compliance flags and the caller's Facet relationships, and adds the red-item settings
		/// and an optional status filter. The reply is transformed into one CECloudResponse item
		/// holding Row, Facet and FacetPivot relationships.
		/// </summary>
		public static Item CE_MakeCloudPartSearch(Item callContext)
		{
		    Innovator inn = callContext.getInnovator();

		    Item sessionIdItem = inn.applyMethod("CE_GetSessionId", "");
		    string sessionId = sessionIdItem.getResult();

		    Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
		    string solrUrl = solrUrlItem.getResult();
		    
            string searchParameters = "";
		    string mfrPartStatus;
		    bool includeRedMfrName;
		    bool includeRedMfrPart;

		    string searchText = callContext.getProperty("search_text", "");
		    if (string.IsNullOrEmpty(searchText))
		    {
		        searchText = "q=*%3A*";
		    }
		    else
		    {
		        searchText = "q=" + System.Web.HttpUtility.UrlEncode(searchText);
		    }
		    // Defaults are 10 rows starting at offset 0.
		    string queryLimit = callContext.getProperty("query_limit", "10");
		    string offsetStart = callContext.getProperty("offset_start", "0");
		    string leadFree = callContext.getProperty("leadFree", "0");
		    string euRohsCompliant = callContext.getProperty("euRohsCompliant", "0");
		    string chinaRohsCompliant = callContext.getProperty("chinaRohsCompliant", "0");
		    string localPartsOnly = callContext.getProperty("localPartsOnly", "0");
		    
            searchParameters += searchText;
			/* Enable "All Facet Values" in the "Additional Parameters" section of "Query Settings" */
            searchParameters += @"&amp;f.partType.facet.limit=-1&amp;f.partCategory.facet.limit=-1&amp;facet.limit=10" +
            @"&amp;rows=" + System.Web.HttpUtility.UrlEncode(queryLimit) + @"&amp;indent=false";
		    // Convert.ToInt32 throws a FormatException for non-numeric text. Zero or negative
		    // offsets add nothing. For example, offset_start 20 with query_limit 10 asks for rows
		    // 21 to 30.
		    if (Convert.ToInt32(offsetStart) > 0)
		    {
		        searchParameters += @"&amp;start=" + offsetStart;
		    }
		    if (leadFree == "1")
		    {
		        searchParameters += "&amp;fq=leadFree:(YES)";
		    }
		    if (euRohsCompliant == "1")
		    {
		        searchParameters += "&amp;fq=euRohsCompliant:(YES)";
		    }
		    if (chinaRohsCompliant == "1")
		    {
		        searchParameters += "&amp;fq=chinaRohsCompliant:(YES)";
		    }

		    // Facet relationships become filters exactly as in CE_GetFacet, so the facet counts
		    // and the search results use the same filters.
		    Item facets = callContext.getRelationships("Facet");
		    for (int i = 0, len = facets.getItemCount(); i < len; i++)
		    {
		        Item facet = facets.getItemByIndex(i);
		        var facetKey = facet.getAttribute("name");
		        var facetValue = facet.getProperty("value");

		        searchParameters += "&amp;fq=" + System.Web.HttpUtility.UrlEncode(facetKey) + ":" + System.Web.HttpUtility.UrlEncode(facetValue);
		    }

            //Get Settings
            Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
            // "*" takes the flags from CE_Settings whichever cloud type row matches first.
            settingsItem.setProperty("cloud_itemtype", "*");
            settingsItem = settingsItem.apply();
		    if (settingsItem.isError())
		    {
				return inn.newError("Unable to get settings: " + settingsItem.getErrorString());
		    }
		    // The stored settings say "hide" while the request says "include", so the flag is
		    // inverted. hide_red_manufacturers "0" gives true, and "1" gives false.
		    includeRedMfrName = settingsItem.getProperty("hide_red_manufacturers", "0") == "0";
		    includeRedMfrPart = settingsItem.getProperty("hide_red_manufacturer_parts", "0") == "0";

            mfrPartStatus = "";
		    // With localPartsOnly "1", the status filter is the three letters
		    // CE_GetLifeCycleMappedState can return. Otherwise the element is sent empty.
		    if (localPartsOnly == "1")
		    {
		        mfrPartStatus = "GYR";
		    }

		    string qcUrl = string.Format("{0}/ce/level/query", solrUrl);
		    // Boolean arguments are written by string.Format as "True" or "False".
		    string qcRequest =
		        string.Format(@"
				<Query lang='EN'>
					<SessionId>{0}</SessionId>
					<Criteria>
						<solr_query>{1}</solr_query>
						<red_mfr_name_included>{2}</red_mfr_name_included>
						<red_mfr_part_included>{3}</red_mfr_part_included>
						<mfr_part_status>{4}</mfr_part_status>
					</Criteria>
				</Query>", sessionId, searchParameters, includeRedMfrName, includeRedMfrPart, mfrPartStatus);

            //CE_MakeRequestToCloud Body
            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            cloudRequest.setProperty("service_url", qcUrl);
            cloudRequest.setProperty("payload", qcRequest);
            cloudRequest = cloudRequest.apply();
		    if (cloudRequest.isError())
		    {
				return inn.newError(cloudRequest.getErrorString());
		    }

            XmlDocument cloudResponseDoc = new XmlDocument();
            cloudResponseDoc.XmlResolver = null;
            XslCompiledTransform transformer = new XslCompiledTransform();
            cloudResponseDoc.LoadXml(cloudRequest.getResult());
            // Each Row becomes a Row item whose children keep their title attribute. Facets become
            // Facet items as in CE_GetFacet. Each FacetPivots/PartType becomes a FacetPivot item
            // with part_type from its first child and one part_category per PartCategory taken
            // from its partCategory child.
            StringReader xslReader = new StringReader(@"
				<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
					<xsl:output omit-xml-declaration='yes' encoding='UTF-8' indent='yes'/>
					<xsl:template match='/QueryReply'>
					<AML>
						<Item type='CECloudResponse'>
						<xsl:apply-templates select='./Header/*'/>
						<Relationships>
							<xsl:apply-templates select='./Results/Row'/>
							<xsl:apply-templates select='./Facets/*'/>
							<xsl:apply-templates select='./FacetPivots/PartType'/>
						</Relationships>
						</Item>
					</AML>
					</xsl:template>
					<xsl:template match='/QueryReply/Header/*'>
					<xsl:element name='{name()}'>
						<xsl:value-of select='current()'/>
					</xsl:element>
					</xsl:template>
					<xsl:template match='/QueryReply/Results/Row'>
					<Item type='Row'>
						<xsl:apply-templates select='./*'/>
					</Item>
					</xsl:template>
					<xsl:template match='/QueryReply/Results/Row/*'>
					<xsl:element name='{name()}'>
						<xsl:attribute name='title'>
						<xsl:value-of select='@title'/>
						</xsl:attribute>
						<xsl:value-of select='current()'/>
					</xsl:element>
					</xsl:template>
					<xsl:template match='/QueryReply/Facets/*'>
					<Item type='Facet'>
						<xsl:attribute name='name'>
						<xsl:value-of select='name()'/>
						</xsl:attribute>
						<title>
						<xsl:value-of select='@title'/>
						</title>
						<value>
						<xsl:value-of select='current()' />
						</value>
						<uom>
						<xsl:value-of select='@uom'/>
						</uom>
					</Item>
					</xsl:template>
					<xsl:template match='/QueryReply/FacetPivots/PartType'>
					<Item type='FacetPivot'>
						<part_type>
						<xsl:value-of select='./*'/>
						</part_type>
						<xsl:apply-templates select='./PartCategory'/>
					</Item>
					</xsl:template>
					<xsl:template match='/QueryReply/FacetPivots/PartType/PartCategory'>
					<xsl:element name='part_category'>
						<xsl:value-of select='./partCategory'/>
					</xsl:element>
					</xsl:template>
				</xsl:stylesheet>");

            MemoryStream myMemStr = new MemoryStream();
            transformer.Load(XmlReader.Create(xslReader));
            transformer.Transform(cloudResponseDoc, null, myMemStr);

            //To convert the MemoryStream to a string use:
            myMemStr.Flush();
            myMemStr.Position = 0;
            StreamReader sr = new StreamReader(myMemStr);
            string output = sr.ReadToEnd();
			// Layout whitespace is removed before loading, as in CE_GetFacet.
			output = Regex.Replace(output, @"\r\n\s*", String.Empty);
			Item outItem = callContext.newItem();
            outItem.loadAML(output);

            return outItem;
		}
		
        /// <summary>
        /// Performs the HTTP call. It sends the payload as UTF-8 application/xml with the given
        /// method and returns a result item holding the response body. An HTTP error or network
        /// failure does not return an error item; it returns an item of type "CloudError" with
        /// error_code and error_message, which CE_MakeRequestToCloud checks with getType.
        /// Exceptions other than WebException are not caught.
        /// </summary>
        private static Item MakeRequestToCloud(Item callContext, string serviceUrl, string payload, string httpMethod) {
            Item cloudRes = null;
            Innovator inn = callContext.getInnovator();

            //Make AUTH request.
            HttpWebRequest webReq = WebRequest.Create(serviceUrl) as HttpWebRequest;
            
            // ContentLength must be the byte count, not the character count. For example, "é" is
            // one character but two UTF-8 bytes.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(payload);

            webReq.Method = httpMethod;
            webReq.ContentType = "application/xml";
            webReq.ContentLength = bytes.Length;

            try
            {
                // The body is written and its stream closed before GetResponse, which sends the
                // complete request.
                using (Stream os = webReq.GetRequestStream())
                {
                    os.Write(bytes, 0, bytes.Length);
                }

                //Create a response string to get the response from the request.
                using (HttpWebResponse webRes = webReq.GetResponse() as HttpWebResponse)
                using (StreamReader sr = new StreamReader(webRes.GetResponseStream()))
                {
                    //Return the result back to the caller.
                    cloudRes = inn.newResult(sr.ReadToEnd());
                }
            }
            catch (WebException e)
            {
                // A typed placeholder item carries the failure instead of an error item, so the
                // caller can read the code and choose to retry.
                cloudRes = inn.newItem("CloudError");
                string errorMessage = "CE Cloud is down for maintenance. Please try again later.";
                string errorCode = "";
                // Response is null when no HTTP reply arrived, for example on a timeout or refused
                // connection. The default maintenance message is then kept with an empty code.
                if (e.Response != null)
                {
                    StreamReader sr = new StreamReader(e.Response.GetResponseStream());
                    string responseText = sr.ReadToEnd();
                    sr.Close();
                    if (!string.IsNullOrEmpty(responseText))
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.XmlResolver = null;
                        // A body that is not XML leaves xDoc empty. The lookups below then find
                        // nothing and the defaults stay.
                        try
                        {
                            xDoc.LoadXml(responseText);
                        }
                        catch (XmlException)
                        {
                        }
                        // Code and message are read from Exception/code and Exception/message. A
                        // missing node keeps the earlier value through ?. and ??.
                        errorCode = xDoc.SelectSingleNode("Exception/code")?.InnerText ?? errorCode;
						errorMessage = xDoc.SelectSingleNode("Exception/message")?.InnerText ?? errorMessage;
                    }

                }
                cloudRes.setProperty("error_code", errorCode);
                cloudRes.setProperty("error_message", errorMessage);
            }

            return cloudRes;
		}

		/// <summary>
		/// The single gateway that other methods use for cloud calls. It rejects any URL not under
		/// the configured base URL and performs the call. When the cloud returns error code "2", it
		/// opens a new session, swaps the old session id in the payload for the new one and retries
		/// once. Any other cloud error becomes an error item carrying the cloud message.
		/// </summary>
		public static Item CE_MakeRequestToCloud(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            string serviceUrl = callContext.getProperty("service_url");
            string payload = callContext.getProperty("payload");
            // The method defaults to POST when the caller does not set http_method.
            string httpMethod = callContext.getProperty("http_method", "POST");

            string solrUrl = inn.applyMethod("CE_GetSolrUrl", "").getResult();
            // The base URL is read on every call, so a URL built from an older base value fails
            // here after the Variable changes.
            if (!IsUnderBaseUrl(serviceUrl, solrUrl))
            {
                return inn.newError("The service URL does not belong to the CE cloud service.");
            }

            Item cloudRequest = MakeRequestToCloud(callContext, serviceUrl, payload, httpMethod);
            // A CloudError is a normal item, not an error item, so isError would not catch it and
            // the type has to be checked.
            if (cloudRequest.getType() == "CloudError")
            {
                string errorCode = cloudRequest.getProperty("error_code", "");
                string errorMessage = cloudRequest.getProperty("error_message", "");

				if (errorCode == "2") {
					//Session is Expired
					//Get new session ID
					Item pref = GetPreferenceItem(callContext);
					// The cached id is read before the forced refresh, because CE_GetSessionId
					// with check_existing_session "0" overwrites it in the preferences.
					string currentSessionId = pref == null ? "" : pref.getProperty("session_id", "");
					// "0" bypasses the cache so a new session is opened even though the cached one
					// has not reached its stored expiry.
					string newSessionId = inn.applyMethod("CE_GetSessionId", "<check_existing_session>0</check_existing_session>").getResult();
					if (!string.IsNullOrEmpty(currentSessionId))
					{
						// Every occurrence of the old id text in the payload is replaced. When no
						// id was cached, the payload is unchanged and the retry sends the same
						// session id.
						payload = payload.Replace(currentSessionId, newSessionId);
					}

					//Re-call cloud with new session ID.
                    cloudRequest = MakeRequestToCloud(callContext, serviceUrl, payload, httpMethod);
					if (cloudRequest.getType() == "CloudError")
					{
						errorMessage = cloudRequest.getProperty("error_message", "");
						return inn.newError(errorMessage);
					}
				} else
				{
					return inn.newError(errorMessage);
				}
            }

            // On success this is the result item from MakeRequestToCloud, so callers read the
            // reply body with getResult.
            return cloudRequest;
        }

        /// <summary>
        /// Returns true only when both strings are absolute URIs with the same scheme, host and
        /// port and the target path lies under the base path. Example: base path "/api" becomes
        /// "/api/", so "/api/ce/session" passes and "/apix/ce" fails. A base with an empty path
        /// becomes "/", which admits any path on that host.
        /// </summary>
        private static bool IsUnderBaseUrl(string serviceUrl, string baseUrl)
        {
            Uri baseUri;
            Uri target;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri) || !Uri.TryCreate(serviceUrl, UriKind.Absolute, out target))
            {
                return false;
            }
            // SchemeAndServer covers scheme, host and port, compared without regard to case. A
            // different port or http versus https fails.
            if (Uri.Compare(baseUri, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            // Trimming and re-adding the slash makes "/api" and "/api/" behave the same and stops
            // "/apix" from matching "/api".
            string basePath = baseUri.AbsolutePath.TrimEnd('/') + "/";
            // The path comparison is ordinal and case-sensitive, so "/API/ce" is not under "/api".
            return target.AbsolutePath.StartsWith(basePath, StringComparison.Ordinal);
        }


        
        /// <summary>
        /// Checks whether another local item of the given type already has the same object id. The
        /// check runs only when the settings flag one_to_one_linkage_to_mfr_part is "0"; with any
        /// other value, or when the flag is missing, it returns callContext. A duplicate is
        /// reported as an error item with an empty message, and callers only test isError.
        /// </summary>
        public static Item CE_CheckLocalItemByObjectId(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            string localItemType = callContext.getProperty("local_itemtype", "");
			string localItemId = callContext.getProperty("local_item_id", "");
			string objectIdPropName = callContext.getProperty("object_id_property_name");
			string objectId = callContext.getProperty("object_id", "");

			Item formattedSettings = callContext.newItem("ItemType", "CE_GetFormattedSettings");
			formattedSettings.setProperty("cloud_itemtype", "*");
			formattedSettings = formattedSettings.apply();
			if (formattedSettings.isError())
			{
				return inn.newError(formattedSettings.getErrorString());
			}

			// A missing flag defaults to "1", which skips the duplicate check.
			string oneToOne = formattedSettings.getProperty("one_to_one_linkage_to_mfr_part", "1");
			if (oneToOne == "0")
			{
				Item existingLocalPart = callContext.newItem(localItemType, "get");
				// The query excludes the item itself (id not equal) and matches on the mapped
				// object id property.
				existingLocalPart.setProperty("id", localItemId);
				existingLocalPart.setPropertyCondition("id", "ne");
				existingLocalPart.setProperty(objectIdPropName, objectId);
				existingLocalPart = existingLocalPart.apply();
				//There is an existing local item with same object id.
				if (existingLocalPart.getItemCount() > 0)
				{
					return inn.newError("");
				}
			} 

			return callContext;
        }

        /// <summary>
        /// Creates the cloud object for a new local item. It reads the start state of the local
        /// ItemType's default lifecycle map (the ItemType Life Cycle row with no class_path), maps
        /// that state to a cloud status, then posts an add through CE_QueryCloudItem. When no such
        /// lifecycle map is found, nothing is sent and callContext is returned.
        /// </summary>
        public static Item CE_OnCreateNewCloudItem(Item callContext)
        {
            Innovator inn = callContext.getInnovator();
            string cloudItemType = callContext.getProperty("cloud_itemtype", "");
            string localItemType = callContext.getProperty("local_itemtype", "");
            string objectId = callContext.getProperty("object_id");

			string aml = @"
				<AML>
					<Item type='ItemType' action='get' select='id'>
						<name>{0}</name>
						<Relationships>
							<Item type='ItemType Life Cycle' action='get' maxRecords='1' select='class_path, related_id'>
								<class_path condition='is null'></class_path>
								<related_id>
									<Item type='Life Cycle Map' action='get' select='start_state'></Item>
								</related_id>
							</Item>
						</Relationships>
					</Item>
				</AML>";
            // The type name is escaped because it is placed inside the AML name element.
            aml = string.Format(aml, System.Security.SecurityElement.Escape(localItemType));
            Item getLocalItemType = callContext.newItem("ItemType", "get");
            getLocalItemType.loadAML(aml);
            getLocalItemType = getLocalItemType.apply();
            if (getLocalItemType.isError())
            {
				return inn.newError(string.Format("Unable to create new cloud {0}: {1}", cloudItemType, getLocalItemType.getErrorString()));
            }
            
            //Get life cycle state of new item
            Item getLifecycleStateMap = getLocalItemType.getItemsByXPath("Relationships/Item[@type='ItemType Life Cycle']/related_id/Item[@type='Life Cycle Map']");
            // Only a single lifecycle map is used. With none, the method returns without
            // contacting the cloud.
            if (getLifecycleStateMap.getItemCount() == 1)
            {
				// keyed_name gives the start state's name, which is the form stored in the LCS
				// mapping rows.
				string state = getLifecycleStateMap.getPropertyAttribute("start_state", "keyed_name");

				Item getState = callContext.newItem("ItemType", "CE_GetLifeCycleMappedState");
				getState.setProperty("cloud_itemtype", cloudItemType);
				getState.setProperty("local_itemtype", localItemType);
				getState.setProperty("life_cycle_state", state);
				getState = getState.apply();
				if (getState.isError())
				{
					return inn.newError(getState.getErrorString());
				}

				// An unmapped start state gives an empty status, and the add is still sent with
				// that empty status.
				string cloudState = getState.getResult();
				Item queryCloudItem = callContext.newItem("ItemType", "CE_QueryCloudItem");
				queryCloudItem.setProperty("operation", "add");
				queryCloudItem.setProperty("cloud_itemtype", cloudItemType);
				queryCloudItem.setProperty("object_id", objectId);
				queryCloudItem.setProperty("status", cloudState);
				queryCloudItem = queryCloudItem.apply();
				if (queryCloudItem.isError())
				{
					return inn.newError(string.Format("Unable to create new cloud {0}: {1}", cloudItemType, queryCloudItem.getErrorString()));
				}
			}

			return callContext;
        }

        /// <summary>
        /// Called after a new Manufacturer item is created. If settings are configured to 
        /// link Manufacturers directly to CE cloud, this method will create a matching 
        /// Manufacturer cloud object.
		/// 
        /// This method should only be called AFTER a new Manufacturer item is created.
        /// </summary>
        /// <param name="callContext">New Manufacturer item (after being saved to database)</param>
        /// <returns></returns>
        public static Item CE_OnCreateNewCloudMfr(Item callContext)
		{
		    // Every step runs inside try with an empty catch, so no failure, including an
		    // exception, can stop the manufacturer save.
		    try
		    {
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer");
                // The saved item's own type is the local ItemType, so settings are looked up for
                // the mapping row that points to this type.
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

				if (settingsItem.isError())
				{
					//In case there is no ItemType for local ItemType (i.e. Manufacturer), return no error because it's OK that the ItemType is not set up.
					return callContext;
				}

				Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                // The mapped object id property name is read from the ce_object_id key and used to
                // read the object id from the saved item.
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");
		        string objectId = callContext.getProperty(objectIdPropName, "");

                if (!string.IsNullOrEmpty(objectId))
                {
                    //When CE Object ID is empty, don't do anything.

                    //Make sure there is no other item with same Object ID already exist
                    Item checkLocalItem = callContext.newItem("ItemType", "CE_CheckLocalItemByObjectId");
                    checkLocalItem.setProperty("local_itemtype", callContext.getType());
                    checkLocalItem.setProperty("local_item_id", callContext.getID());
                    checkLocalItem.setProperty("object_id_property_name", objectIdPropName);
                    checkLocalItem.setProperty("object_id", objectId);
                    checkLocalItem = checkLocalItem.apply();
                    // An error from the duplicate check means another local item already uses this
                    // object id, so no cloud object is created.
                    if (!checkLocalItem.isError())
                    {
                        Item createNewCloudItem = callContext.newItem("ItemType", "CE_OnCreateNewCloudItem");
                        createNewCloudItem.setProperty("cloud_itemtype", "Manufacturer");
                        createNewCloudItem.setProperty("local_itemtype", callContext.getType());
                        createNewCloudItem.setProperty("object_id", objectId);
                        createNewCloudItem = createNewCloudItem.apply();

                        // A failed cloud create returns the same callContext as success, so the
                        // save is never blocked.
                        if (createNewCloudItem.isError())
                        {
                            return callContext;
                        }
                    }
                }
            }
            catch (Exception) { }
			
			return callContext;
		}
        
        /// <summary>
        /// Same flow as CE_OnCreateNewCloudMfr for manufacturer parts: it reads the object id
        /// through the Manufacturer Part mapping, skips empty or duplicate ids, and asks
        /// CE_OnCreateNewCloudItem to add the cloud object. All errors and exceptions are swallowed
        /// and callContext is returned.
        /// </summary>
        public static Item CE_OnCreateNewCloudMfrPart(Item callContext)
        {
            try
            {
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer Part");
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

                if (settingsItem.isError())
                {
                    //In case there is no ItemType for local ItemType (i.e. Manufacturer Part), return no error because it's OK that the ItemType is not set up.
                    return callContext;
                }

                Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");
                // An empty object id means the part is not linked, so nothing is sent.
                string objectId = callContext.getProperty(objectIdPropName, "");

                if (!string.IsNullOrEmpty(objectId))
                {
                    //When CE Object ID is empty, don't do anything.

                    //Make sure there is no other item with same Object ID already exist
                    Item checkLocalItem = callContext.newItem("ItemType", "CE_CheckLocalItemByObjectId");
                    checkLocalItem.setProperty("local_itemtype", callContext.getType());
                    checkLocalItem.setProperty("local_item_id", callContext.getID());
                    checkLocalItem.setProperty("object_id_property_name", objectIdPropName);
                    checkLocalItem.setProperty("object_id", objectId);
                    checkLocalItem = checkLocalItem.apply();
                    // The cloud add is attempted only when no other local part holds the same
                    // object id.
                    if (!checkLocalItem.isError())
                    {
                        Item createNewCloudItem = callContext.newItem("ItemType", "CE_OnCreateNewCloudItem");
                        createNewCloudItem.setProperty("cloud_itemtype", "Manufacturer Part");
                        createNewCloudItem.setProperty("local_itemtype", callContext.getType());
                        createNewCloudItem.setProperty("object_id", objectId);
                        createNewCloudItem = createNewCloudItem.apply();

                        if (createNewCloudItem.isError())
                        {
                            return callContext;
                        }
                    }
                }
            }
            catch (Exception) { }

            return callContext;
        }

        /// <summary>
        /// Runs before a manufacturer update and remembers the object id currently stored in the
        /// database, since the incoming item carries the new values. The id is kept in the HTTP
        /// session under "CE_OldObjectId" so CE_OnAfterUpdateMfr can compare old and new. The slot
        /// is shared with the manufacturer part hooks, so the before and after hooks must run in
        /// pairs for the same item.
        /// </summary>
        public static Item CE_OnBeforeUpdateMfr(Item callContext) {
            try
            {
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer");
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

                if (settingsItem.isError())
                {
                    return callContext;
                }

                Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");
				Item mfr = callContext.newItem(callContext.getType(), "get");
				mfr.setID(callContext.getID());
				// select limits the reply to the object id property.
				mfr.setAttribute("select", objectIdPropName);
				mfr = mfr.apply();
				if (!mfr.isError())
				{
					string objectId = mfr.getProperty(objectIdPropName, "");
					// If there is no current HTTP context, this dereference throws and the catch
					// swallows it, leaving the slot unchanged.
					HttpContext.Current.Session["CE_OldObjectId"] = objectId;
				}
            }
            catch (Exception) { }

            return callContext;
        }

        /// <summary>
        /// Manufacturer part twin of CE_OnBeforeUpdateMfr. It stores the stored object id in the
        /// same "CE_OldObjectId" session slot for CE_OnAfterUpdateMfrPart.
        /// </summary>
        public static Item CE_OnBeforeUpdateMfrPart(Item callContext) {
            try
            {
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer Part");
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

                if (settingsItem.isError())
                {
                    return callContext;
                }

                Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");
				Item mfrPart = callContext.newItem(callContext.getType(), "get");
				mfrPart.setID(callContext.getID());
				mfrPart.setAttribute("select", objectIdPropName);
				// A failed read leaves the slot as it was, possibly holding the value from an
				// earlier update.
				mfrPart = mfrPart.apply();
				if (!mfrPart.isError())
				{
					string objectId = mfrPart.getProperty(objectIdPropName, "");
					HttpContext.Current.Session["CE_OldObjectId"] = objectId;
				}
            }
            catch (Exception) { }

            return callContext;
        }

		/// <summary>
		/// Runs after a manufacturer update. It compares the old object id saved by
		/// CE_OnBeforeUpdateMfr with the new one, clears the new id when another local item already
		/// uses it, maps the item's state to a cloud status, and asks CE_OnRelinkCloudItem to
		/// delete the old cloud object and add the new one. All failures return callContext.
		/// </summary>
		public static Item CE_OnAfterUpdateMfr(Item callContext)
		{
		    try {
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer");
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

                if (settingsItem.isError())
                {
                    return callContext;
                }

                Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");

		        // The value is null when the before hook did not run in this session, and the null
		        // is passed on as old_object_id.
		        string oldObjectId = (string)HttpContext.Current.Session["CE_OldObjectId"];
		        string newObjectId = callContext.getProperty(objectIdPropName, "");
				if (!string.IsNullOrEmpty(newObjectId))
				{
					//Make sure there is no other item with same Object ID already exist
					Item checkLocalItem = callContext.newItem("ItemType", "CE_CheckLocalItemByObjectId");
					checkLocalItem.setProperty("local_itemtype", callContext.getType());
					checkLocalItem.setProperty("local_item_id", callContext.getID());
					checkLocalItem.setProperty("object_id_property_name", objectIdPropName);
					checkLocalItem.setProperty("object_id", newObjectId);
					checkLocalItem = checkLocalItem.apply();
					//There is another local item with same object ID
					if (checkLocalItem.isError())
					{
						// Clearing the new id means the relink only deletes the old cloud object
						// and adds nothing.
						newObjectId = "";
					}
				}

                Item mappedStateItem = callContext.newItem("ItemType", "CE_GetLifeCycleMappedState");
                mappedStateItem.setProperty("cloud_itemtype", "Manufacturer");
                mappedStateItem.setProperty("local_itemtype", callContext.getType());
                // The state is read from the updated item. An empty state maps to an empty status.
                mappedStateItem.setProperty("life_cycle_state", callContext.getProperty("state", ""));
                mappedStateItem = mappedStateItem.apply();
                if (mappedStateItem.isError())
                {
                    return callContext;
                }

                string state = mappedStateItem.getResult();

                Item onRelinkCloudItem = callContext.newItem("ItemType", "CE_OnRelinkCloudItem");
                onRelinkCloudItem.setProperty("cloud_itemtype", "Manufacturer");
                onRelinkCloudItem.setProperty("old_object_id", oldObjectId);
                onRelinkCloudItem.setProperty("new_object_id", newObjectId);
                onRelinkCloudItem.setProperty("status", state);
                // CE_OnRelinkCloudItem does nothing when old and new ids are equal, so an update
                // that leaves the object id unchanged makes no cloud call.
                onRelinkCloudItem = onRelinkCloudItem.apply();
                if (onRelinkCloudItem.isError())
                {
                    return callContext;
                }

            }
            catch (Exception) { }
		    
			return callContext;
		}

        /// <summary>
        /// Manufacturer part twin of CE_OnAfterUpdateMfr. It uses the same session slot, duplicate
        /// check, state mapping and relink, with cloud type Manufacturer Part.
        /// </summary>
        public static Item CE_OnAfterUpdateMfrPart(Item callContext)
        {
            try
            {
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer Part");
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

                if (settingsItem.isError())
                {
                    return callContext;
                }

                Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");

                string oldObjectId = (string)HttpContext.Current.Session["CE_OldObjectId"];
                // The new id comes from the updated item under the mapped object id property, or
                // an empty string when the item does not carry it.
                string newObjectId = callContext.getProperty(objectIdPropName, "");
				if (!string.IsNullOrEmpty(newObjectId))
				{
					//Make sure there is no other item with same Object ID already exist
					Item checkLocalItem = callContext.newItem("ItemType", "CE_CheckLocalItemByObjectId");
					checkLocalItem.setProperty("local_itemtype", callContext.getType());
					checkLocalItem.setProperty("local_item_id", callContext.getID());
					checkLocalItem.setProperty("object_id_property_name", objectIdPropName);
					checkLocalItem.setProperty("object_id", newObjectId);
					checkLocalItem = checkLocalItem.apply();
					//There is another local item with same object ID
					if (checkLocalItem.isError())
					{
						// A duplicate id is dropped, so the part ends up linked to no cloud object
						// instead of sharing one.
						newObjectId = "";
					}
				}

                Item mappedStateItem = callContext.newItem("ItemType", "CE_GetLifeCycleMappedState");
                mappedStateItem.setProperty("cloud_itemtype", "Manufacturer Part");
                mappedStateItem.setProperty("local_itemtype", callContext.getType());
                mappedStateItem.setProperty("life_cycle_state", callContext.getProperty("state", ""));
                mappedStateItem = mappedStateItem.apply();
                if (mappedStateItem.isError())
                {
                    return callContext;
                }

                string state = mappedStateItem.getResult();

                Item onRelinkCloudItem = callContext.newItem("ItemType", "CE_OnRelinkCloudItem");
                onRelinkCloudItem.setProperty("cloud_itemtype", "Manufacturer Part");
                onRelinkCloudItem.setProperty("old_object_id", oldObjectId);
                onRelinkCloudItem.setProperty("new_object_id", newObjectId);
                onRelinkCloudItem.setProperty("status", state);
                onRelinkCloudItem = onRelinkCloudItem.apply();
                if (onRelinkCloudItem.isError())
                {
                    return callContext;
                }

            }
            catch (Exception) { }

            return callContext;
        }

	    /// <summary>
	    /// Runs before a manufacturer is deleted. It reads the stored object id while the item
	    /// still exists and puts it in the object_id attribute of callContext. CE_OnDeleteCloudMfr
	    /// reads that attribute to delete the matching cloud object.
	    /// </summary>
	    public static Item CE_OnBeforeDeleteMfr(Item callContext)
	    {
            try
            {
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer");
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

                if (settingsItem.isError())
                {
                    return callContext;
                }

                Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");
                
                Item mfr = callContext.newItem(callContext.getType(), "get");
                mfr.setID(callContext.getID());
                mfr.setAttribute("select", objectIdPropName);
                // Reading from the database instead of callContext matters because a delete
                // request usually carries only the id.
                mfr = mfr.apply();
                if (!mfr.isError())
                {
                    string objectId = mfr.getProperty(objectIdPropName, "");
                    callContext.setAttribute("object_id", objectId);
                }
            }
            catch (Exception) { }
            return callContext;
	    }

		/// <summary>
		/// Manufacturer part twin of CE_OnBeforeDeleteMfr. It records the stored object id in the
		/// object_id attribute for CE_OnDeleteCloudMfrPart.
		/// </summary>
		public static Item CE_OnBeforeDeleteMfrPart(Item callContext)
		{
			try
			{
                Item settingsItem = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                settingsItem.setProperty("cloud_itemtype", "Manufacturer Part");
                settingsItem.setProperty("local_itemtype", callContext.getType());
                settingsItem = settingsItem.apply();

                if (settingsItem.isError())
                {
                    return callContext;
                }

                Item settingsPropMap = settingsItem.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");
                
                Item mfrPart = callContext.newItem(callContext.getType(), "get");
                mfrPart.setID(callContext.getID());
                mfrPart.setAttribute("select", objectIdPropName);
                mfrPart = mfrPart.apply();
                if (!mfrPart.isError())
                {
                    string objectId = mfrPart.getProperty(objectIdPropName, "");
                    // The id is an attribute, not a property, so it is not written to the item
                    // being deleted.
                    callContext.setAttribute("object_id", objectId);
                }
            }
            catch (Exception) { }
			return callContext;
		}

        /// <summary>
        /// Deletes the cloud Manufacturer whose object id was recorded in the object_id attribute
        /// by CE_OnBeforeDeleteMfr. An empty attribute means the item was not linked, and nothing
        /// is sent. Cloud errors and exceptions are ignored, so the local delete always proceeds.
        /// </summary>
        public static Item CE_OnDeleteCloudMfr(Item callContext)
        {
            try
            {
				string objectId = callContext.getAttribute("object_id", "");
				if (!string.IsNullOrEmpty(objectId))
				{
                    Item callQueryCloudItem = callContext.newItem("ItemType", "CE_QueryCloudItem");
                    callQueryCloudItem.setProperty("operation", "delete");
                    callQueryCloudItem.setProperty("cloud_itemtype", "Manufacturer");
                    callQueryCloudItem.setProperty("object_id", objectId);
                    callQueryCloudItem = callQueryCloudItem.apply();
                    if (callQueryCloudItem.isError())
					{
						return callContext;
					}
				}
			}
            catch (Exception) { }

            return callContext;
        }

        /// <summary>
        /// Manufacturer part twin of CE_OnDeleteCloudMfr, sending a delete with cloud type
        /// Manufacturer Part.
        /// </summary>
        public static Item CE_OnDeleteCloudMfrPart(Item callContext)
		{
			try
			{
                string objectId = callContext.getAttribute("object_id", "");
                if (!string.IsNullOrEmpty(objectId))
                {
                    Item callQueryCloudItem = callContext.newItem("ItemType", "CE_QueryCloudItem");
                    callQueryCloudItem.setProperty("operation", "delete");
                    callQueryCloudItem.setProperty("cloud_itemtype", "Manufacturer Part");
                    callQueryCloudItem.setProperty("object_id", objectId);
                    callQueryCloudItem = callQueryCloudItem.apply();
                    if (callQueryCloudItem.isError())
					{
						return callContext;
					}
				}
			}
            catch (Exception) { }

            return callContext;
		}
        
        /// <summary>
        /// Moves a local item's cloud link from one object id to another. When the ids differ, it
        /// deletes the old cloud object if there is one and adds the new one with the given status
        /// if there is one. Failures from both steps are joined into one error. Examples: old "A"
        /// and new "" only delete; old "" and new "B" only add; equal ids do nothing.
        /// </summary>
        public static Item CE_OnRelinkCloudItem(Item callContext)
        {
            Innovator inn = callContext.getInnovator();
            string cloudItemType = callContext.getProperty("cloud_itemtype", "");
            string oldObjectId = callContext.getProperty("old_object_id", "");
            string newObjectId = callContext.getProperty("new_object_id", "");
            string state = callContext.getProperty("status", "");

            string errorMessage = "";
			if (oldObjectId != newObjectId)
			{
				if (!string.IsNullOrEmpty(oldObjectId))
				{
					Item deleteCloudItem = callContext.newItem("ItemType", "CE_QueryCloudItem");
					deleteCloudItem.setProperty("operation", "delete");
					deleteCloudItem.setProperty("cloud_itemtype", cloudItemType);
					deleteCloudItem.setProperty("object_id", oldObjectId);
					// A failed delete does not stop the add; its message is kept and reported
					// together with any add failure.
					deleteCloudItem = deleteCloudItem.apply();
					if (deleteCloudItem.isError())
					{
						errorMessage = "Unable to delete cloud item: " + deleteCloudItem.getErrorString();
					}
				}
				if (!string.IsNullOrEmpty(newObjectId))
				{
					Item createCloudItem = callContext.newItem("ItemType", "CE_QueryCloudItem");
					createCloudItem.setProperty("operation", "add");
					createCloudItem.setProperty("cloud_itemtype", cloudItemType);
					createCloudItem.setProperty("object_id", newObjectId);
					createCloudItem.setProperty("status", state);
					createCloudItem = createCloudItem.apply();
					if (createCloudItem.isError())
					{
						if (!string.IsNullOrEmpty(errorMessage))
						{
							// The newline separates the two messages only when both steps failed.
							errorMessage += Environment.NewLine;
						}
						errorMessage += "Unable to create cloud item: " + createCloudItem.getErrorString();
					}
				}
				if (!string.IsNullOrEmpty(errorMessage))
				{
					return inn.newError(errorMessage);
				}
			}
			
			return callContext;
		}

        /// <summary>
        /// Tries the Level 2 feature before Level 1 and consumes the first one that succeeds. It
        /// returns an unsaved LicenseInfo item holding that feature's id and name. If both fail, it
        /// returns an error saying the feature is not activated.
        /// </summary>
        public static Item CE_ValidateLicense(Item callContext)
        {
            Innovator inn = callContext.getInnovator();
            //Priority check
            List<string> featureNames = new List<string>();
            featureNames.Add("Aras.CELevel2");
            featureNames.Add("Aras.CELevel1");
            foreach (string featureName in featureNames)
            {
                try
                {
                    // Any exception from ConsumeLicense is swallowed and the next name is tried,
                    // so the reason a feature was refused is not reported.
                    string featureID = inn.ConsumeLicense(featureName);
                    
                    Item result = callContext.newItem("LicenseInfo");
                    result.setProperty("feature_id", featureID);
                    result.setProperty("feature_name", featureName);

                    return result;
                }
                catch { }
            }

            return inn.newError("Component Engineering is not activated.");
		}

	    /// <summary>
	    /// Guard on CE_Settings_ItemType edits that keeps at least one row for each key cloud type.
	    /// On update, it checks the stored row; if its cloud type is Manufacturer or Manufacturer
	    /// Part and the request changes it, the change is refused when no other row has that type.
	    /// On delete, it applies the same rule to five cloud types.
	    /// </summary>
	    public static Item CE_ValidateMappings(Item callContext)
		{
			Innovator inn = callContext.getInnovator();
			string cloudType = callContext.getProperty("cloud_itemtype");
		    string id = callContext.getID();
			string operation = callContext.getAction();

		    bool singular = false;

		    // {0} is filled with the affected cloud type. The message is used only when the row
		    // turns out to be the only one of its type.
		    string error = "There must be at least one {0} ItemType.";

			if (operation == "update")
			{
				string aml = @"
					<AML>
						<Item type='CE_Settings_ItemType' action='get' id='{0}' select='cloud_itemtype, local_itemtype, local_type_priority'>
						</Item>
					</AML>";
				// The stored row is read by id so the previous cloud type can be compared with the
				// incoming one.
				aml = string.Format(aml, id);

				Item anItem = callContext.newItem("CE_Settings_ItemType");
				anItem.loadAML(aml);
				anItem = anItem.apply();
				if (anItem.isError())
				{
					return inn.newError(anItem.getErrorString());
				}
			    var cloudPrevType = anItem.getProperty("cloud_itemtype");

				// Only these two types are protected on update. Changing a Part or request mapping
				// row is always allowed.
				if ((cloudPrevType == "Manufacturer" && cloudPrevType != cloudType)
					|| (cloudPrevType == "Manufacturer Part" && cloudPrevType != cloudType))
				{
					singular = IsCloudItemTypeSingular(callContext, id, cloudPrevType);
				}
				error = string.Format(error, cloudPrevType);
			}
			if (operation == "delete")
			{
				// On delete the request carries only the id, so the cloud type is read from the
				// stored row.
				Item anItem = inn.getItemById("CE_Settings_ItemType", id);
				cloudType = anItem.getProperty("cloud_itemtype");
				if (cloudType == "Manufacturer" || cloudType == "Manufacturer Part" || cloudType == "Manufacturer Part Request"
					|| cloudType == "Internal Part Request" || cloudType == "Part")
				{
					singular = IsCloudItemTypeSingular(callContext, id, cloudType);
				}
				error = string.Format(error, cloudType);
			}

			if (singular)
			{
				return inn.newError(error);
			}

			return callContext;
		}

		/// <summary>
		/// Returns true when no other CE_Settings_ItemType row has the given cloud type. An
		/// Innovator get with no matches returns an error item, so both an error and a count of
		/// zero leave the result true. For example, two Manufacturer rows make the other row
		/// visible, and the result is false.
		/// </summary>
		private static bool IsCloudItemTypeSingular(Item callContext, string id, string cloudItemType)
		{
			string aml = @"
				<AML>
					<Item type='CE_Settings_ItemType' action='get'>
						<id condition='ne'>{0}</id>
						<cloud_itemtype>{1}</cloud_itemtype>
					</Item>
				</AML>";
			aml = string.Format(aml, id, cloudItemType);

			Item anItem = callContext.newItem("CE_Settings_ItemType");
			anItem.loadAML(aml);
			anItem = anItem.apply();

			bool singular = true;
			// Any query failure counts as "no other row", which blocks the change.
			if (!anItem.isError() && anItem.getItemCount() > 0)
			{
				singular = false;
			}

			return singular;
		}

        /// <summary>
        /// Runs on a local item's state change. When the item carries a mapped object id, the new
        /// state is mapped to a cloud status and sent as an update through CE_QueryCloudItem. A
        /// settings error is returned as an error; other failures are swallowed and callContext is
        /// returned.
        /// </summary>
        public static Item CE_OnChangeItemState(Item callContext)
        {
            try
            {
                Innovator inn = callContext.getInnovator();

                Item getFormattedSettings = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                getFormattedSettings.setProperty("cloud_itemtype", "*");
                // "*" plus the item's own type selects whichever mapping row points to this local
                // ItemType.
                getFormattedSettings.setProperty("local_itemtype", callContext.getType());
                getFormattedSettings = getFormattedSettings.apply();
                if (getFormattedSettings.isError())
                {
                    return inn.newError(getFormattedSettings.getErrorString());
                }
                // The cloud type comes from the matched settings row, so the update goes to the
                // right cloud type for this local ItemType.
                string cloudItemType = getFormattedSettings.getProperty("cloud_itemtype", "");

                Item settingsPropMap = getFormattedSettings.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                string objectIdPropName = settingsPropMap.getPropertyAttribute("ce_object_id", "name");
                string objectId = callContext.getProperty(objectIdPropName, "");
                if (!string.IsNullOrEmpty(objectId))
                {
                    //When CE Object ID is empty don't do anything.

                    Item mappedStateItem = callContext.newItem("ItemType", "CE_GetLifeCycleMappedState");
                    mappedStateItem.setProperty("cloud_itemtype", "*");
                    mappedStateItem.setProperty("local_itemtype", callContext.getType());
                    mappedStateItem.setProperty("life_cycle_state", callContext.getProperty("state"));
                    mappedStateItem = mappedStateItem.apply();
                    // The mapping result is not checked for errors. An unmapped state gives an
                    // empty status.
                    string cloudState = mappedStateItem.getResult();

                    Item callQueryCloudItem = callContext.newItem("ItemType", "CE_QueryCloudItem");
                    callQueryCloudItem.setProperty("operation", "update");
                    callQueryCloudItem.setProperty("cloud_itemtype", cloudItemType);
                    callQueryCloudItem.setProperty("object_id", objectId);
                    callQueryCloudItem.setProperty("status", cloudState);
                    callQueryCloudItem = callQueryCloudItem.apply();
                }
            }
            catch (Exception) { }

            return callContext;
        }

		/// <summary>
		/// When an Internal Part Request is approved, it attaches manufacturer parts to the
		/// request's existing part. It loads the mappings for four cloud types, finds every
		/// approved Manufacturer Part Request linked to this request, and for each one looks up the
		/// local manufacturer part with the same part number, object id and source. It then adds a
		/// relationship from the existing part to that manufacturer part.
		/// </summary>
		public static Item CE_OnChangeIPRStateToApproved(Item callContext)
		{
			Innovator inn = callContext.getInnovator();

            //Get mapped fields for MPR
            Item getFormattedSettingsMpr = callContext.newItem("ItemType", "CE_GetFormattedSettings");
			getFormattedSettingsMpr.setProperty("cloud_itemtype", "Manufacturer Part Request");
			getFormattedSettingsMpr = getFormattedSettingsMpr.apply();
			if (getFormattedSettingsMpr.isError())
			{
			    return inn.newError(getFormattedSettingsMpr.getErrorString());
			}
			// The local ItemType names and mapped property names from each settings call are
			// reused for the queries and adds below.
			string localMprTypeName = getFormattedSettingsMpr.getPropertyAttribute("local_itemtype", "name");
            Item settingsPropMapMpr = getFormattedSettingsMpr.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
			string prmMprObjectId = settingsPropMapMpr.getPropertyAttribute("ce_object_id", "name");
			string prmMprCeSource = settingsPropMapMpr.getPropertyAttribute("ce_source", "name");
			string prmMprMfrPartNum = settingsPropMapMpr.getPropertyAttribute("mfr_part_number", "name");


			//Get mapped fields for MP
			Item getFormattedSettingsMp = callContext.newItem("ItemType", "CE_GetFormattedSettings");
			getFormattedSettingsMp.setProperty("cloud_itemtype", "Manufacturer Part");
			getFormattedSettingsMp = getFormattedSettingsMp.apply();
			if (getFormattedSettingsMp.isError())
			{
			    return inn.newError(getFormattedSettingsMp.getErrorString());
			}
			string localMpTypeName = getFormattedSettingsMp.getPropertyAttribute("local_itemtype", "name");


            //Get mapped fields for IPR
            Item getFormattedSettingsIpr = callContext.newItem("ItemType", "CE_GetFormattedSettings");
			getFormattedSettingsIpr.setProperty("cloud_itemtype", "Internal Part Request");
			getFormattedSettingsIpr = getFormattedSettingsIpr.apply();
			if (getFormattedSettingsIpr.isError())
			{
			    return inn.newError(getFormattedSettingsIpr.getErrorString());
			}
			Item settingsPropMapIpr = getFormattedSettingsIpr.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
			string prmIprExistingPart = settingsPropMapIpr.getPropertyAttribute("existing_part", "name");
			Item settingsRelMapIpr = getFormattedSettingsIpr.getItemsByXPath("Relationships/Item[@type='Relationship Mapping']");
			string relIprRelationship = settingsRelMapIpr.getPropertyAttribute("ipr_relationship", "name");

			//Get mapped relationship name for Part
			Item getFormattedSettingsPart = callContext.newItem("ItemType", "CE_GetFormattedSettings");
			getFormattedSettingsPart.setProperty("cloud_itemtype", "Part");
			getFormattedSettingsPart = getFormattedSettingsPart.apply();
			if (getFormattedSettingsPart.isError())
			{
			    return inn.newError(getFormattedSettingsPart.getErrorString());
			}

			Item settingsRelMapPart = getFormattedSettingsPart.getItemsByXPath("Relationships/Item[@type='Relationship Mapping']");
			string relPartsRelName = settingsRelMapPart.getPropertyAttribute("part_aml_relationship", "name");
			

			//Get mapped items
			Item existingPart = callContext.getPropertyItem(prmIprExistingPart);
			if (existingPart != null)
			{
				//Construct query to get all linked mapped items
				Item getAllLinkedMprs = callContext.newItem(relIprRelationship, "get");
				getAllLinkedMprs.setProperty("source_id", callContext.getID());
				Item relatedMpr = callContext.newItem(localMprTypeName, "get");
				relatedMpr.setProperty("state", "Approved");
				getAllLinkedMprs.setRelatedItem(relatedMpr);
				getAllLinkedMprs = getAllLinkedMprs.apply();
				if (!getAllLinkedMprs.isError())
				{
					// //related_id/Item gathers the related requests from every relationship
					// returned, as one collection.
					Item allRelatedMprs = getAllLinkedMprs.getItemsByXPath("//related_id/Item");
					for (int i = 0; i < allRelatedMprs.getItemCount(); i++)
					{
						Item mpr = allRelatedMprs.getItemByIndex(i);

						//Dump out only the MPR fields that need to be converted to MP
						string valueMprMfrPartNum = mpr.getProperty(prmMprMfrPartNum, "");
						string valueMprObjectId = mpr.getProperty(prmMprObjectId, "");
						string valueMprCeSource = mpr.getProperty(prmMprCeSource, "");

						//Query for the MP matching the MPR fields.
						Item newMpQuery = callContext.newItem(localMpTypeName, "get");
						newMpQuery.setProperty(prmMprMfrPartNum, valueMprMfrPartNum);
						newMpQuery.setProperty(prmMprObjectId, valueMprObjectId);
						newMpQuery.setProperty(prmMprCeSource, valueMprCeSource);
						newMpQuery = newMpQuery.apply();
						//Error means there are no matching MPs so move to the next MPR
						if (!newMpQuery.isError())
						{
							// The result of the add is not checked, so a failed link is skipped
							// without an error.
							Item newRelatedMp = callContext.newItem(relPartsRelName, "add");
							newRelatedMp.setProperty("source_id", existingPart.getID());
							newRelatedMp.setProperty("related_id", newMpQuery.getID());
							newRelatedMp = newRelatedMp.apply();
						}
					}
				}
			}
            
			return callContext;
		}

        /// <summary>
        /// Creates a local manufacturer part from an approved Manufacturer Part Request. It copies
        /// six mapped fields from the request's property names to the part's property names. The
        /// manufacturer link comes from the request's manufacturer property when set; otherwise a
        /// local manufacturer is found, or built, from the request's cloud manufacturer object id.
        /// Only a failure to add the part is returned as an error.
        /// </summary>
        public static Item CE_OnChangeMPRStateToApproved(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            Item getFormattedSettingsMpr = callContext.newItem("ItemType", "CE_GetFormattedSettings");
            getFormattedSettingsMpr.setProperty("cloud_itemtype", "Manufacturer Part Request");
            getFormattedSettingsMpr = getFormattedSettingsMpr.apply();
            if (getFormattedSettingsMpr.isError())
            {
                return inn.newError(getFormattedSettingsMpr.getErrorString());
            }
            Item settingsPropMapMpr = getFormattedSettingsMpr.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
            string prmMprObjectId = settingsPropMapMpr.getPropertyAttribute("ce_object_id", "name");
			string prmMprCeSource = settingsPropMapMpr.getPropertyAttribute("ce_source", "name");
			string prmMprMfrPartNum = settingsPropMapMpr.getPropertyAttribute("mfr_part_number", "name");
			string prmMprCeMfrPartNum = settingsPropMapMpr.getPropertyAttribute("ce_mfr_part_number", "name");
			string prmMprPartName = settingsPropMapMpr.getPropertyAttribute("part_name", "name");
			string prmMprPartDesc = settingsPropMapMpr.getPropertyAttribute("part_description", "name");
			string prmMprManufacturer = settingsPropMapMpr.getPropertyAttribute("manufacturer", "name");
			string prmMprMfrName = settingsPropMapMpr.getPropertyAttribute("mfr_name", "name");
			string prmMprMfrObjId = settingsPropMapMpr.getPropertyAttribute("ce_mfr_object_id", "name");

            Item getFormattedSettingsMp = callContext.newItem("ItemType", "CE_GetFormattedSettings");
            getFormattedSettingsMp.setProperty("cloud_itemtype", "Manufacturer Part");
            getFormattedSettingsMp = getFormattedSettingsMp.apply();
            if (getFormattedSettingsMp.isError())
            {
                return inn.newError(getFormattedSettingsMp.getErrorString());
            }
            string localMpTypeName = getFormattedSettingsMp.getPropertyAttribute("local_itemtype", "name");
            Item settingsPropMapMp = getFormattedSettingsMp.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
			string prmMpObjectId = settingsPropMapMp.getPropertyAttribute("ce_object_id", "name");
			string prmMpCeSource = settingsPropMapMp.getPropertyAttribute("ce_source", "name");
			string prmMpMfrPartNum = settingsPropMapMp.getPropertyAttribute("mfr_part_number", "name");
			string prmMpCeMfrPartNum = settingsPropMapMp.getPropertyAttribute("ce_mfr_part_number", "name");
			string prmMpPartName = settingsPropMapMp.getPropertyAttribute("part_name", "name");
			string prmMpPartDesc = settingsPropMapMp.getPropertyAttribute("part_description", "name");
			string prmMpMfrItem = settingsPropMapMp.getPropertyAttribute("mfr_item", "name");

            Item getFormattedSettingsMfr = callContext.newItem("ItemType", "CE_GetFormattedSettings");
            getFormattedSettingsMfr.setProperty("cloud_itemtype", "Manufacturer");
            getFormattedSettingsMfr = getFormattedSettingsMfr.apply();
            if (getFormattedSettingsMfr.isError())
            {
                return inn.newError(getFormattedSettingsMfr.getErrorString());
            }
            string localMfrTypeName = getFormattedSettingsMfr.getPropertyAttribute("local_itemtype", "name");
            Item settingsPropMapMfr = getFormattedSettingsMfr.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
			string prmMfrObjectId = settingsPropMapMfr.getPropertyAttribute("ce_object_id", "name");
			string prmMfrCeSource = settingsPropMapMfr.getPropertyAttribute("ce_source", "name");
			string prmMfrMfrName1 = settingsPropMapMfr.getPropertyAttribute("mfr_name_1", "name");
			string prmMfrMfrName2 = settingsPropMapMfr.getPropertyAttribute("mfr_name_2", "name");


			Item mfr = null;
            // An item property reads as the related item's id, so this value can be stored
            // directly as the new part's manufacturer.
            string mprManufacturer = callContext.getProperty(prmMprManufacturer, "");
            if (string.IsNullOrEmpty(mprManufacturer))
            {
                //If there is no Manufacturer (i.e. MfrPartRequest does not involve Mfr), link to existing Mfr or create new one
                string mprMfrObjectId = callContext.getProperty(prmMprMfrObjId, "");
                if (!string.IsNullOrEmpty(mprMfrObjectId))
                {
                    //See if Mfr already exist
                    mfr = callContext.newItem(localMfrTypeName, "get");
                    mfr.setProperty(prmMfrObjectId, mprMfrObjectId);
                    mfr = mfr.apply();
					// A get with no match returns an error item, and that is the signal to build a
					// new manufacturer.
					if (mfr.isError()) {
                        //Create new Mfr
                        string mprMfrName = callContext.getProperty(prmMprMfrName, "");
                        // The new manufacturer is not applied here. It is nested as the part's
                        // manufacturer item, so the single apply on the part adds both.
                        mfr = callContext.newItem(localMfrTypeName, "add");
                        mfr.setProperty(prmMfrObjectId, mprMfrObjectId);
                        mfr.setProperty(prmMfrMfrName1, mprMfrName);
                        mfr.setProperty(prmMfrMfrName2, mprMfrName);
                        // The request's manufacturer name fills both name properties, and the
                        // source property is set to "1".
                        mfr.setProperty(prmMfrCeSource, "1");
                    }
                }
            }
            Item newMfrPart = callContext.newItem(localMpTypeName, "add");
			newMfrPart.setProperty(prmMpObjectId, callContext.getProperty(prmMprObjectId, ""));
			newMfrPart.setProperty(prmMpCeSource, callContext.getProperty(prmMprCeSource, ""));
			newMfrPart.setProperty(prmMpMfrPartNum, callContext.getProperty(prmMprMfrPartNum, ""));
			newMfrPart.setProperty(prmMpCeMfrPartNum, callContext.getProperty(prmMprCeMfrPartNum, ""));
			newMfrPart.setProperty(prmMpPartName, callContext.getProperty(prmMprPartName, ""));
			newMfrPart.setProperty(prmMpPartDesc, callContext.getProperty(prmMprPartDesc, ""));

            // An explicit manufacturer on the request takes precedence. The looked-up or pending
            // manufacturer is used only when the request has none.
            if (!string.IsNullOrEmpty(mprManufacturer))
            {
				newMfrPart.setProperty(prmMpMfrItem, mprManufacturer);
            } else if (mfr != null) {
				newMfrPart.setPropertyItem(prmMpMfrItem, mfr);
            }

            newMfrPart = newMfrPart.apply();
            if (newMfrPart.isError())
            {
                return inn.newError(newMfrPart.getErrorString());
            }

			return callContext;
        }



		/// <summary>
		/// Sends user feedback text to the cloud feedback endpoint. The description is escaped
		/// before being placed in the XML. On success it returns callContext; on failure it returns
		/// the cloud error.
		/// </summary>
		public static Item CE_SendFeedback(Item callContext)
		{
			Innovator inn = callContext.getInnovator();
			string description = callContext.getProperty("description", "");
			Item sessionIdItem = inn.applyMethod("CE_GetSessionId", "");
			string sessionId = sessionIdItem.getResult();
			Item solrUrlItem = inn.applyMethod("CE_GetSolrUrl", "");
			string solrUrl = solrUrlItem.getResult();
			string url = string.Format("{0}/ce/feedback", solrUrl);

			string request = @"
				<Feedback operation='Add'>
					<SessionId>{0}</SessionId>
					<Feedback>
						<feedback_text>{1}</feedback_text>
					</Feedback>
				</Feedback>";
			request = string.Format(request, sessionId, System.Security.SecurityElement.Escape(description));

			Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
			cloudRequest.setProperty("service_url", url);
			cloudRequest.setProperty("payload", request);
			cloudRequest = cloudRequest.apply();
			if (cloudRequest.isError())
			{
				return inn.newError(cloudRequest.getErrorString());
			}
			return callContext;
		}


		/// <summary>
		/// Returns a Scripts item holding the page script resources allowed by the license. The
		/// Level 1 feature gets one Script relationship with its core script. The Level 2 feature
		/// gets both the Level 1 and Level 2 scripts, in that order. An html_file_name not in the
		/// switch still adds Script items, but with no content.
		/// </summary>
		public static Item CE_GetScripts(Item callContext)
		{
			Innovator inn = callContext.getInnovator();
			string htmlFileName = callContext.getProperty("html_file_name", "");

			// Each call consumes a license through CE_ValidateLicense and fails when neither
			// feature is available.
			Item validateLicense = callContext.newItem("ItemType", "CE_ValidateLicense");
			validateLicense = validateLicense.apply();
			if (validateLicense.isError())
			{
				return inn.newError(validateLicense.getErrorString());
			}

			var scripts = callContext.newItem("Scripts");
			string featureName = validateLicense.getProperty("feature_name", "");
			
            // Exactly one of the two branches runs, because the feature name holds one value.
            if (featureName == "Aras.CELevel1")
            {
                Item script = callContext.newItem("Script");
                switch (htmlFileName)
                {
                    case "Main":
                        script.setProperty("content", GetResource("SubscriptionLevel1.MainPageCore.js"));
                        break;
                    case "Results":
                        script.setProperty("content", GetResource("SubscriptionLevel1.ResultsPageCore.js"));
                        break;
                    case "PartDetail":
                        script.setProperty("content", GetResource("SubscriptionLevel1.PartDetailPageCore.js"));
                        break;
                }
                scripts.addRelationship(script);
            }

            if (featureName == "Aras.CELevel2")
            {
                Item level1Script = callContext.newItem("Script");
                Item level2Script = callContext.newItem("Script");
                switch (htmlFileName)
                {
                    case "Main":
                        level1Script.setProperty("content", GetResource("SubscriptionLevel1.MainPageCore.js"));
                        level2Script.setProperty("content", GetResource("SubscriptionLevel2.MainPageCore.js"));
                        break;
                    case "Results":
                        level1Script.setProperty("content", GetResource("SubscriptionLevel1.ResultsPageCore.js"));
                        level2Script.setProperty("content", GetResource("SubscriptionLevel2.ResultsPageCore.js"));
                        break;
                    case "PartDetail":
                        level1Script.setProperty("content", GetResource("SubscriptionLevel1.PartDetailPageCore.js"));
                        level2Script.setProperty("content", GetResource("SubscriptionLevel2.PartDetailPageCore.js"));
                        break;
                }
                // The order matters: the Level 1 script comes before the Level 2 script, as the
                // Level 2 page needs both.
                scripts.addRelationship(level1Script);
                scripts.addRelationship(level2Script);
            }

			return scripts;
		}

		/// <summary>
		/// Reads an embedded text resource from this assembly. The manifest name is the assembly
		/// name, ".Resources." and the given name; for an assembly named X,
		/// "SubscriptionLevel1.MainPageCore.js" becomes
		/// "X.Resources.SubscriptionLevel1.MainPageCore.js". A missing resource gives a null
		/// stream, which makes the StreamReader constructor throw.
		/// </summary>
		private static String GetResource(string resourceName) {
			string output = "";
			Assembly assembly = Assembly.GetExecutingAssembly();
			using (Stream stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".Resources." + resourceName))
			{
				using (StreamReader srReader = new System.IO.StreamReader(stream))
				{
					output = srReader.ReadToEnd();
				}
			}

			return output;
		}

        /// <summary>
        /// Creates a new CE_Sync record for one cloud type, with one CE_Sync_Operation per local
        /// item that qualifies. Push takes items that already have an object id; Match takes items
        /// without one. It records the total and qualifying item counts, the batch count and the
        /// next sort order. Everything is saved in one apply, and CE_SendSyncBatch later reads the
        /// record as the latest sync.
        /// </summary>
        public static Item CE_CreateNewSync(Item callContext)
        {
            Innovator inn = callContext.getInnovator();
            
			string cloudItemType = callContext.getProperty("cloud_itemtype", "");
			string opType = callContext.getProperty("operation_type", "");
			

            Item getFormattedSettingsMap = callContext.newItem("ItemType", "CE_GetFormattedSettings");
			getFormattedSettingsMap.setProperty("cloud_itemtype", cloudItemType);
			getFormattedSettingsMap = getFormattedSettingsMap.apply();
    		if (getFormattedSettingsMap.isError())
    		{
    			return inn.newError(getFormattedSettingsMap.getErrorString());
    		}
			//Name of local item type in Settings (i.e. 'Manufacturer' or 'ACME Mfr')
			string localItemTypeName = getFormattedSettingsMap.getPropertyAttribute("local_itemtype", "name");

			Item propMaps = getFormattedSettingsMap.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
			string objectIdPropName = propMaps.getPropertyAttribute("ce_object_id", "name");

    		Item localItems = callContext.newItem(localItemTypeName, "get");
            // The first query reads only ids, just to count every local item for
            // total_number_of_items.
            localItems.setAttribute("select", "id");
			localItems = localItems.apply();
    		if (localItems.isError())
    		{
    			return inn.newError(localItems.getErrorString());
    		}
            int totalNumberOfItems = localItems.getItemCount();

            // The second query loads full items, because each loop step reads the object id, state
            // and mapped fields.
            localItems = callContext.newItem(localItemTypeName, "get");
            localItems = localItems.apply();
            if (localItems.isError())
            {
                return inn.newError(localItems.getErrorString());
            }

            int lastSortOrder = 0;
			Item prevSync = callContext.newItem("CE_Sync", "get");
			prevSync.setAttribute("maxRecords", "1");
			prevSync.setAttribute("orderBy", "sync_sort_order DESC");
			prevSync = prevSync.apply();
			// With no earlier sync, the get returns an error and the sort order stays 0. Otherwise
			// it is the highest existing order plus one; for example, an existing 4 gives 5.
			if (!prevSync.isError())
			{
				lastSortOrder = int.Parse(prevSync.getProperty("sync_sort_order", "0"));
				lastSortOrder++;
			}
			
			Item item = callContext.newItem("CE_Sync", "add");
			item.setProperty("sync_itemtype", cloudItemType);
			item.setProperty("operation_type", opType);
			item.setProperty("sync_sort_order", lastSortOrder.ToString());
			// A new sync starts with status "Client".
			item.setProperty("status", "Client");
			item.setProperty("total_number_of_items", totalNumberOfItems.ToString());

			int countSyncableItems = 0;
            for (int i = 0; i < localItems.getItemCount(); i++)
            {
                Item localItem = localItems.getItemByIndex(i);

                string objectId = localItem.getProperty(objectIdPropName, "");
                // Trimming makes an id of only spaces count as empty.
                var isEmptyObjectId = string.IsNullOrEmpty(objectId.Trim());

                // Push needs an existing object id to send, so unlinked items are left out.
                if (opType == "Push" && isEmptyObjectId)
                {
                    continue;
                }

                // Match looks for cloud objects for unlinked items, so linked items are left out.
                if (opType == "Match" && !isEmptyObjectId)
                {
                    continue;
                }

                string state = localItem.getProperty("state", "");
                // The state is mapped separately for each item, so a sync over many items makes as
                // many mapping calls.
                Item getLcsMappedState = callContext.newItem("ItemType", "CE_GetLifeCycleMappedState");
                getLcsMappedState.setProperty("cloud_itemtype", cloudItemType);
                getLcsMappedState.setProperty("local_itemtype", localItemTypeName);
                getLcsMappedState.setProperty("life_cycle_state", state);
                getLcsMappedState = getLcsMappedState.apply();
                // One failed mapping aborts the whole sync before anything is saved.
                if (getLcsMappedState.isError())
                {
                    return inn.newError(getLcsMappedState.getErrorString());
                }
                string cloudState = getLcsMappedState.getResult();

                Item cloudSyncOp = callContext.newItem("CE_Sync_Operation", "add");
                cloudSyncOp.setProperty("ce_status", cloudState);
                if (cloudItemType == "Manufacturer")
                {
                    if (opType == "Push")
                    {
						cloudSyncOp.setProperty("ce_mfr_id", objectId);
                    }
                    else
                    {
                        // For Match, the manufacturer's first mapped name property is the value
                        // the cloud matches on. Items with an empty name are skipped and not
                        // counted.
                        Item settingsPropMap = getFormattedSettingsMap.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                        string localFieldName = settingsPropMap.getPropertyAttribute( "mfr_name_1", "name");

						string localFieldValue = localItem.getProperty(localFieldName, "");
						if (string.IsNullOrEmpty(localFieldValue))
						{
							continue;
						}
						
						cloudSyncOp.setProperty("ce_mfr_name", localFieldValue);
                    }
                }
                if (cloudItemType == "Manufacturer Part")
                {
                    // The manufacturer's object id is needed for both operations, so it is looked
                    // up through the manufacturer item the part points to.
                    Item settingsPropMap = getFormattedSettingsMap.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                    string localFieldMfrItem = settingsPropMap.getPropertyAttribute("mfr_item", "name");
                    string localFieldMfrPartNum = settingsPropMap.getPropertyAttribute("mfr_part_number", "name");

                    var mfr = localItem.getProperty(localFieldMfrItem, "");
                    var mfrPart = localItem.getProperty(localFieldMfrPartNum, "");
                    
                    // The Manufacturer settings are fetched again on every loop pass, since they
                    // are needed to read the manufacturer's object id property.
                    Item getFormattedSettingsMfr = callContext.newItem("ItemType", "CE_GetFormattedSettings");
                    getFormattedSettingsMfr.setProperty("cloud_itemtype", "Manufacturer");
                    getFormattedSettingsMfr = getFormattedSettingsMfr.apply();
                    if (getFormattedSettingsMfr.isError())
                    {
                        return inn.newError(getFormattedSettingsMfr.getErrorString());
                    }
                    //Name of local item type in Settings (i.e. 'Manufacturer' or 'ACME Mfr')
                    string localMfrTypeName = getFormattedSettingsMfr.getPropertyAttribute("local_itemtype", "name");

                    Item mfrPropMaps = getFormattedSettingsMfr.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
                    string mfrObjectIdPropName = mfrPropMaps.getPropertyAttribute("ce_object_id", "name");

                    string mfrObjectId = "";
                    if (!string.IsNullOrEmpty(mfr))
                    {
						var getLocalMfr = callContext.newItem(localMfrTypeName, "get");
						// The mfr_item value is the related manufacturer's id, so the manufacturer
						// is fetched by id.
						getLocalMfr.setID(mfr);
						getLocalMfr = getLocalMfr.apply();
						if (getLocalMfr.isError()) {
							return inn.newError(getLocalMfr.getErrorString());
						}

						mfrObjectId = getLocalMfr.getProperty(mfrObjectIdPropName, "");
                    }

                    var emptyMfrObjectId = string.IsNullOrEmpty(mfrObjectId);
                    var emptyMfrPart = string.IsNullOrEmpty(mfrPart);

                    // Match needs both a part number and a linked manufacturer. Push sends the
                    // part even when either one is empty.
                    if (opType == "Match" && (emptyMfrPart || emptyMfrObjectId))
                    {    
                        continue;
                    }

                    cloudSyncOp.setProperty("ce_mfr_part_id",  objectId.Trim());
                    cloudSyncOp.setProperty("ce_mfr_part_number", mfrPart);
                    cloudSyncOp.setProperty("ce_mfr_id", mfrObjectId.Trim());
                }
                item.addRelationship(cloudSyncOp);
                
                // Only items that got an operation are counted. Skipped items still count toward
                // the total.
                countSyncableItems++;
            }
            
            Item getBatchCount = inn.applyMethod("CE_GetBatchItemCount", "");
            int batchItemSize = int.Parse(getBatchCount.getResult());
            // The batch count is rounded up. For example, 25 items with batch size 10 give 2.5,
            // which becomes 3; zero items give 0 batches. int.Parse throws when
            // CE_GetBatchItemCount returns no number.
            int numOfBatch = (int)Math.Ceiling(countSyncableItems / (float)batchItemSize);
            item.setProperty("number_of_batches", numOfBatch.ToString());
            item.setProperty("number_of_syncable_items", countSyncableItems.ToString());

			// The sync and all its operations are added in one request.
			item = item.apply();
    		if (item.isError())
    		{
    			return inn.newError(item.getErrorString());
    		}
    
            return item;
        }

        /// <summary>
        /// Returns the CE_Sync with the highest sync_sort_order, or an error when there is none.
        /// With with_sync_operations set to "true", its operations are nested as relationships
        /// ordered by sort_order. Boolean.Parse accepts "true" or "false" in any case and throws on
        /// other text.
        /// </summary>
        public static Item CE_GetLastSync(Item callContext)
        {
            Innovator inn = callContext.getInnovator();
            bool getOps = Boolean.Parse(callContext.getProperty("with_sync_operations", "false"));

            Item item = callContext.newItem("CE_Sync", "get");
            item.setAttribute("maxRecords", "1");
            item.setAttribute("orderBy", "sync_sort_order DESC");

            if (getOps)
            {
                Item relSyncOp = callContext.newItem("CE_Sync_Operation", "get");
                relSyncOp.setAttribute("orderBy", "sort_order");
                item.addRelationship(relSyncOp);
            }
            
            item = item.apply();
    		if (item.isError())
    		{
    			return inn.newError(item.getErrorString());
    		}

            return item;
        }

        /// <summary>
        /// Updates the latest sync with whatever progress fields the caller sets, or adds a new
        /// CE_Sync when none exists. Only non-empty inputs are written, so a caller can change one
        /// field at a time; for example, CE_SendSyncBatch passes only current_batch.
        /// </summary>
        public static Item CE_UpdateLastSync(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            string syncItemTypeId = callContext.getProperty("sync_itemtype", "");
			string syncSortOrder = callContext.getProperty("sync_sort_order", "");
            string startTime = callContext.getProperty("start_time", "");
            string endTime = callContext.getProperty("end_time", "");
            string status = callContext.getProperty("status", "");
            string stage = callContext.getProperty("stage", "");
            string numOfBatches = callContext.getProperty("number_of_batches", "");
            string curBatch = callContext.getProperty("current_batch", "");
            string numOfItems = callContext.getProperty("number_of_syncable_items", "");
            string numOfTotalItems = callContext.getProperty("total_number_of_items", "");

            Item item = callContext.newItem("ItemType", "CE_GetLastSync");
            item = item.apply();
            if (item.isError())
            {
                // A new record is created only when CE_GetLastSync fails, for example when no sync
                // exists.
                item = callContext.newItem("CE_Sync", "add");
            }
            else
            {
                // Switching the fetched item to edit keeps its id, so the apply writes to that
                // same record.
                item.setAttribute("action", "edit");
            }

            if (!string.IsNullOrEmpty(syncItemTypeId))
            {
                item.setProperty("sync_itemtype", syncItemTypeId);
            }

			if (!string.IsNullOrEmpty(syncSortOrder))
			{
				item.setProperty("sync_sort_order", syncSortOrder);
			}

            if (!string.IsNullOrEmpty(startTime))
			{
				item.setProperty("start_time", startTime);
			}
            
			if (!string.IsNullOrEmpty(endTime)) {
				item.setProperty("end_time", endTime);
			}

            if (!string.IsNullOrEmpty(status))
            {
                item.setProperty("status", status);
            }

            if (!string.IsNullOrEmpty(stage)) {
				item.setProperty("stage", stage);
			}

            if (!string.IsNullOrEmpty(numOfBatches)) {
				item.setProperty("number_of_batches", numOfBatches);
			}

            if (!string.IsNullOrEmpty(curBatch)) {
				item.setProperty("current_batch", curBatch);
			}

            if (!string.IsNullOrEmpty(numOfItems)) {
				item.setProperty("number_of_syncable_items", numOfItems);
			}

            if (!string.IsNullOrEmpty(numOfTotalItems)) {
               item.setProperty("total_number_of_items", numOfTotalItems);
            }

    		item = item.apply();
    		if (item.isError())
    		{
    			return inn.newError(item.getErrorString());
    		}
            return item;
        }

		/// <summary>
		/// Deletes every CE_Sync_Operation of every sync in one AML batch. When the get finds none,
		/// it returns without doing anything. The result of the batch delete is not checked.
		/// </summary>
		public static Item CE_RemoveSyncOps(Item callContext)
		{
			Innovator inn = callContext.getInnovator();
            Item getSyncOps = callContext.newItem("CE_Sync_Operation", "get");
            getSyncOps = getSyncOps.apply();
            if (getSyncOps.isError())
            {
                return callContext;
            }

            string aml = "<AML>";
            for (int i = 0; i < getSyncOps.getItemCount(); i++)
            {
                Item getSyncOp = getSyncOps.getItemByIndex(i);
                // Each operation gets its own delete entry by id inside one AML envelope.
                aml += string.Format(@"<Item type='CE_Sync_Operation' action='delete' id='{0}' />", getSyncOp.getID());
            }
            aml += "</AML>";
            inn.applyAML(aml);

            return callContext;

		}

        /// <summary>
        /// Sends the next batch of the latest sync to the cloud. It is called once per batch until
        /// it returns callContext. It increments current_batch, takes that batch's slice of the
        /// operations, posts it to the push or match endpoint for the item type, and after the last
        /// batch posts a closing Sync message. current_batch is saved only after a successful send,
        /// so a failed batch is retried on the next call.
        /// </summary>
        public static Item CE_SendSyncBatch(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            Item getLastSync = callContext.newItem("ItemType", "CE_GetLastSync");
			getLastSync.setProperty("with_sync_operations", "true");
			getLastSync = getLastSync.apply();
			if (getLastSync.isError()) {
				return inn.newError(getLastSync.getErrorString());
			}
            string syncId = getLastSync.getID();
			string operation = getLastSync.getProperty("operation_type", "");
			string itemType = getLastSync.getProperty("sync_itemtype");
			// A missing current_batch counts as 0, so the first call sends batch 1.
			// number_of_batches and number_of_syncable_items must be present, or int.Parse throws.
			int curBatch = int.Parse(getLastSync.getProperty("current_batch", "0"));
			int numOfBatch = int.Parse(getLastSync.getProperty("number_of_batches"));
			int numOfItems = int.Parse(getLastSync.getProperty("number_of_syncable_items"));

            curBatch++;
            // Example: with 3 batches and current_batch 3, the increment gives 4, nothing is sent
            // and the sync counts as finished.
            if (curBatch > numOfBatch)
            {
                
				return callContext;
            }

            Item getBatchItemCount = inn.applyMethod("CE_GetBatchItemCount", "");
            int batchItemSize = int.Parse(getBatchItemCount.getResult());

            Item getSession = inn.applyMethod("CE_GetSessionId", "");
            string sessionId = getSession.getResult();

            Item getSolrUrl = inn.applyMethod("CE_GetSolrUrl", "");
			string solrUrl = getSolrUrl.getResult();

            string serviceUrl = "";
            string payload = "";
            // Only Manufacturer and Manufacturer Part build a payload. For any other type the
            // service URL stays empty and CE_MakeRequestToCloud rejects it.
            if (itemType == "Manufacturer") {
                payload = "<Sync operation='Add'>" +
                    "	<SessionId>{0}</SessionId>" +
                    "	<Batch>{1}</Batch>" +
                    "	<BatchCount>{2}</BatchCount>" +
                    "	<SyncId>{3}</SyncId>" +
                    "	<MfrNameList>{4}</MfrNameList>" +
                    "</Sync>";

                string mfrName = "";
                string mfrNameItem = "";
                if (operation == "Push") {
                    serviceUrl =  string.Format("{0}/ce/sync/pushmfr", solrUrl);
                    mfrNameItem = "<MfrName>" +
                        "	<mfr_object_id>{0}</mfr_object_id>" +
                        "	<mfr_status>{1}</mfr_status>" +
                        "</MfrName>";
                }
                if (operation == "Match") {
                    serviceUrl = string.Format("{0}/ce/sync/matchmfr", solrUrl);
                    mfrNameItem = "<MfrName>" +
                        "	<mfr_name>{0}</mfr_name>" +
                        "</MfrName>";
                }

                // Operations come in the sort_order set by CE_GetLastSync, so each batch slice
                // stays the same between calls.
                Item mfrList = getLastSync.getItemsByXPath("Relationships/Item[@type='CE_Sync_Operation']");
                // The slice covers indexes (batch-1) times size up to, but not including, batch
                // times size, capped at the item count. For example, size 10 and batch 2 cover
                // indexes 10 to 19.
                for (int i = (curBatch-1)*batchItemSize; i < mfrList.getItemCount() && i < (curBatch)*batchItemSize; i++) {
                    Item mfr = mfrList.getItemByIndex(i);
                    if (operation == "Push") {
                        string mfrObjId = mfr.getProperty("ce_mfr_id", "");
                        string state = mfr.getProperty("ce_status", "");
                        mfrName += string.Format(mfrNameItem, mfrObjId, state);
                    }
                    if (operation == "Match") {
                        // Names are escaped because they come from local data and go into XML. The
                        // Match template uses only {0}, so the second argument is ignored.
                        string mfrNameVal = System.Security.SecurityElement.Escape(mfr.getProperty("ce_mfr_name", ""));
                        mfrName += string.Format(mfrNameItem, mfrNameVal, mfrNameVal);
                    }
                }

                // Placeholders are session id, batch number, batch count, sync id and the joined
                // operation elements.
                payload = string.Format(payload,
                    sessionId,
                    curBatch,
                    numOfBatch,
                    syncId,
                    mfrName);
            }

            if (itemType == "Manufacturer Part")
            {
                payload = "" +
                    "<Sync operation='Add'>" +
                    "	<SessionId>{0}</SessionId>" +
                    "	<Batch>{1}</Batch>" +
                    "	<BatchCount>{2}</BatchCount>" +
                    "	<SyncId>{3}</SyncId>" +
                    "	<MfrPartList>{4}</MfrPartList>" +
                    "</Sync>";

                string mfrPart = "";
                string mfrPartItem = "";
                if (operation == "Push") {
                    serviceUrl = string.Format("{0}/ce/sync/pushpart", solrUrl);
                    mfrPartItem = "" +
                        "<MfrPart>" +
                        "	<mfr_part_object_id>{0}</mfr_part_object_id>" +
                        "	<mfr_object_id>{1}</mfr_object_id>" +
                        "	<mfr_part_status>{2}</mfr_part_status>" +
                        "</MfrPart>";
                }
                if (operation == "Match") {
                    serviceUrl = string.Format("{0}/ce/sync/matchpart", solrUrl);
                    mfrPartItem = "" +
                        "<MfrPart>" +
                        "	<mfr_object_id>{0}</mfr_object_id>" +
                        "	<manufacturerPartNumber>{1}</manufacturerPartNumber>" +
                        "</MfrPart>";
                }

                Item mfrPartList = getLastSync.getItemsByXPath("Relationships/Item[@type='CE_Sync_Operation']");
                // The same slice rule as for manufacturers picks this batch's part operations.
                for (int i = (curBatch-1)*batchItemSize; i < mfrPartList.getItemCount() && i < (curBatch)*batchItemSize; i++)
                {
                    Item mfrPartOp = mfrPartList.getItemByIndex(i);
                    string mfrObjId = mfrPartOp.getProperty("ce_mfr_id", "");
                    if (operation == "Push")
                    {
                        string mfrPartObjId = mfrPartOp.getProperty("ce_mfr_part_id", "");
                        string state = mfrPartOp.getProperty("ce_status", "");
                        mfrPart += string.Format(mfrPartItem, mfrPartObjId, mfrObjId, state);
                    }
                    if (operation == "Match")
                    {
                        string mfrPartNumber = System.Security.SecurityElement.Escape(mfrPartOp.getProperty("ce_mfr_part_number", ""));
                        // Match sends the manufacturer object id with the escaped part number.
                        // Push sends part id, manufacturer id and status.
                        mfrPart += string.Format(mfrPartItem, mfrObjId, mfrPartNumber);
                    }
                }

                payload = string.Format(payload,
                    sessionId,
                    curBatch,
                    numOfBatch,
                    syncId,
                    mfrPart);
            }


            Item callPushToCloud = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            callPushToCloud.setProperty("service_url", serviceUrl);
            callPushToCloud.setProperty("payload", payload);
            callPushToCloud.setProperty("http_method", "POST");
            callPushToCloud = callPushToCloud.apply();
            if (callPushToCloud.isError())
            {

				return inn.newError(callPushToCloud.getErrorString());
            }

            // After the last batch, a closing Sync message is sent to the same endpoint, with the
            // operation attribute set to Push or Match.
            if (curBatch == numOfBatch)
            {
                payload = @"
					<Sync operation='{0}'>
						<SessionId>{1}</SessionId>
						<SyncId>{2}</SyncId>
					</Sync>";
                payload = string.Format(payload, operation, sessionId, syncId);

                callPushToCloud = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
                callPushToCloud.setProperty("service_url", serviceUrl);
                callPushToCloud.setProperty("payload", payload);
                callPushToCloud.setProperty("http_method", "POST");
                callPushToCloud = callPushToCloud.apply();
                if (callPushToCloud.isError())
                {

					return inn.newError(callPushToCloud.getErrorString());
                }
            }

            // Only current_batch is passed, so the other progress fields of the sync stay as they
            // were.
            Item callUpdateLastSync = callContext.newItem("ItemType", "CE_UpdateLastSync");
            callUpdateLastSync.setProperty("current_batch", curBatch.ToString());
            callUpdateLastSync = callUpdateLastSync.apply();
            if (callUpdateLastSync.isError())
            {

                return inn.newError(callUpdateLastSync.getErrorString());
            }

            return callUpdateLastSync;
        }

		/// <summary>
		/// Asks the cloud for the status of one sync and returns its SummaryHeader fields as a
		/// single SyncInfo item. An empty transform result is reported as a sync id that was not
		/// found.
		/// </summary>
		public static Item CE_GetSyncStatus(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            string syncId = callContext.getProperty("sync_id");
            Item getSession = inn.applyMethod("CE_GetSessionId", "");
			string sessionId = getSession.getResult();
            Item getSolrUrl = inn.applyMethod("CE_GetSolrUrl", "");
			string solrUrl = getSolrUrl.getResult();

            string serviceUrl = string.Format("{0}/ce/sync/summary", solrUrl);
            string payload = @"
				<Sync operation='Status'>
					<SessionId>{0}</SessionId>
					<SyncId>{1}</SyncId>
				</Sync>";
            payload = string.Format(payload, sessionId, syncId);

            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            cloudRequest.setProperty("service_url", serviceUrl);
            cloudRequest.setProperty("payload", payload);
            cloudRequest = cloudRequest.apply();
            if (cloudRequest.isError())
            {
                return inn.newError(cloudRequest.getErrorString());
            }

            XmlDocument cloudResponseDoc = new XmlDocument();
            cloudResponseDoc.XmlResolver = null;
            XslCompiledTransform transformer = new XslCompiledTransform();
            cloudResponseDoc.LoadXml(cloudRequest.getResult());
            // Only SyncSummaryReply/SummaryHeader is turned into AML; each of its children becomes
            // a property of the same name.
            StringReader xslReader = new StringReader(@"
				<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
					<xsl:output omit-xml-declaration='yes' encoding='UTF-8' indent='yes'/>
					<xsl:template match='/SyncSummaryReply/SummaryHeader'>
						<AML>
							<Item type='SyncInfo'>
								<xsl:apply-templates select='./*'/>
							</Item>
						</AML>
					</xsl:template>
					<xsl:template match='/SyncSummaryReply/SummaryHeader/*'>
						<xsl:element name='{name()}'>
							<xsl:value-of select='current()'/>
						</xsl:element>
					</xsl:template>
				</xsl:stylesheet>");

            MemoryStream myMemStr = new MemoryStream();
            transformer.Load(XmlReader.Create(xslReader));
            transformer.Transform(cloudResponseDoc, null, myMemStr);

            //To convert the MemoryStream to a string use:
            myMemStr.Flush();
            myMemStr.Position = 0;
            StreamReader sr = new StreamReader(myMemStr);
            string output = sr.ReadToEnd();
            // Returning an error here stops loadAML from being called on an empty string.
            if (string.IsNullOrEmpty(output))
            {
                return inn.newError("Sync with specified id is not found!");
            }

            Item outItem = callContext.newItem();
            outItem.loadAML(output);

            return outItem;

        }
		

		/// <summary>
		/// Fetches the cloud's summary for one sync. It returns one SummaryHeader item and one
		/// SummaryList item whose relationships are SummaryItem items, one per item in the reply.
		/// sync_operation defaults to "Summary" and is sent as the operation attribute.
		/// </summary>
		public static Item CE_GetSyncSummary(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            string syncId = callContext.getProperty("sync_id");
			string syncOp = callContext.getProperty("sync_operation", "Summary");

            Item getSession = inn.applyMethod("CE_GetSessionId", "");
			string sessionId = getSession.getResult();
            Item getSolrUrl = inn.applyMethod("CE_GetSolrUrl", "");
			string solrUrl = getSolrUrl.getResult();

            string serviceUrl = string.Format("{0}/ce/sync/summary", solrUrl);
            string payload = @"
				<Sync operation='{0}'>
					<SessionId>{1}</SessionId>
					<SyncId>{2}</SyncId>
				</Sync>";
            payload = string.Format(payload, syncOp, sessionId, syncId);

            Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
            cloudRequest.setProperty("service_url", serviceUrl);
            cloudRequest.setProperty("payload", payload);
            cloudRequest = cloudRequest.apply();
            if (cloudRequest.isError())
            {
                return inn.newError(cloudRequest.getErrorString());
            }

            XmlDocument cloudResponseDoc = new XmlDocument();
            cloudResponseDoc.XmlResolver = null;
            XslCompiledTransform transformer = new XslCompiledTransform();
            cloudResponseDoc.LoadXml(cloudRequest.getResult());
            // Each SummaryItem's child elements become properties. CE_DoMatch reads mfr_object_id,
            // mfr_name, mfr_part_object_id and mfr_part_number from them.
            StringReader xslReader = new StringReader(@"
				<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
					<xsl:output omit-xml-declaration='yes' encoding='UTF-8' indent='yes'/>
					<xsl:template match='/SyncSummaryReply'>
						<AML>
							<Item type='SummaryHeader'>
								<xsl:apply-templates select='./SummaryHeader/*'/>
							</Item>
							<Item type='SummaryList'>
								<Relationships>
									<xsl:apply-templates select='./SummaryList/*'/>
								</Relationships>
							</Item>
						</AML>
					</xsl:template>
					<xsl:template match='/SyncSummaryReply/SummaryHeader/*'>
						<xsl:element name='{name()}'>
							<xsl:value-of select='current()'/>
						</xsl:element>
					</xsl:template>
					<xsl:template match='/SyncSummaryReply/SummaryList/SummaryItem'>
						<Item type='SummaryItem'>
							<xsl:apply-templates select='./*'/>
						</Item>
					</xsl:template>
					<xsl:template match='/SyncSummaryReply/SummaryList/SummaryItem/*'>
						<xsl:element name='{name()}'>
							<xsl:value-of select='current()'/>
						</xsl:element>
					</xsl:template>
				</xsl:stylesheet>");

            MemoryStream myMemStr = new MemoryStream();
            transformer.Load(XmlReader.Create(xslReader));
            transformer.Transform(cloudResponseDoc, null, myMemStr);

            //To convert the MemoryStream to a string use:
            myMemStr.Flush();
            myMemStr.Position = 0;
            StreamReader sr = new StreamReader(myMemStr);
            string output = sr.ReadToEnd();
            if (string.IsNullOrEmpty(output))
            {
                return inn.newError("Sync with specified id is not found!");
            }

            Item outItem = callContext.newItem();
            outItem.loadAML(output);

            return outItem;
        }

		/// <summary>
		/// Cancels the latest sync. It posts a Delete message for that sync's id to the cloud, then
		/// marks the local record with status "Cancel" and stage "Canceled". The Delete is posted
		/// to the pushpart endpoint for every sync, whatever its item type.
		/// </summary>
		public static Item CE_CancelLastSync(Item callContext)
		{
			Innovator inn = callContext.getInnovator();


            Item getLastSync = callContext.newItem("ItemType", "CE_GetLastSync");
			getLastSync = getLastSync.apply();
			if (getLastSync.isError()) {
				return inn.newError(getLastSync.getErrorString());
			}
            string syncId = getLastSync.getID();

			Item getSession = inn.applyMethod("CE_GetSessionId", "");
			string sessionId = getSession.getResult();
			Item getSolrUrl = inn.applyMethod("CE_GetSolrUrl", "");
			string solrUrl = getSolrUrl.getResult();

			string serviceUrl = string.Format("{0}/ce/sync/pushpart", solrUrl);
			string payload = @"
				<Sync operation='Delete'>
					<SessionId>{0}</SessionId>
					<SyncId>{1}</SyncId>
				</Sync>";
			payload = string.Format(payload, sessionId, syncId);

			Item cloudRequest = callContext.newItem("ItemType", "CE_MakeRequestToCloud");
			cloudRequest.setProperty("service_url", serviceUrl);
			cloudRequest.setProperty("payload", payload);
			cloudRequest = cloudRequest.apply();
			if (cloudRequest.isError())
			{
				return inn.newError(cloudRequest.getErrorString());
			}

            // The local record is updated only after the cloud accepted the Delete, so a failed
            // cancel leaves it unchanged.
            Item callUpdateLastSync = callContext.newItem("ItemType", "CE_UpdateLastSync");
            callUpdateLastSync.setProperty("status", "Cancel");
            callUpdateLastSync.setProperty("stage", "Canceled");
            callUpdateLastSync = callUpdateLastSync.apply();
            if (callUpdateLastSync.isError())
            {

				return inn.newError(callUpdateLastSync.getErrorString());
            }

            return callUpdateLastSync;
			
		}
        
		/// <summary>
		/// Applies the results of a Match sync to local items. It reads the cloud summary for the
		/// latest sync, and for each SummaryItem updates every local item whose name or part number
		/// equals the cloud value. It sets the object id, sets the source property to "1", and sets
		/// the second name or CE part number.
		/// </summary>
		public static Item CE_DoMatch(Item callContext)
        {
            Innovator inn = callContext.getInnovator();

            Item getLastSync = callContext.newItem("ItemType", "CE_GetLastSync");
			getLastSync.setProperty("with_sync_operations", "true");
			getLastSync = getLastSync.apply();
			if (getLastSync.isError()) {
				return inn.newError(getLastSync.getErrorString());
			}

            string syncId = getLastSync.getID();
			// The item type comes from the request, not from the sync record, so the caller must
			// pass the type the sync was created for.
			string itemType = callContext.getProperty("sync_itemtype", "");

            Item getFormattedSettingsMap = callContext.newItem("ItemType", "CE_GetFormattedSettings");
			getFormattedSettingsMap.setProperty("cloud_itemtype", itemType);
			getFormattedSettingsMap = getFormattedSettingsMap.apply();
    		if (getFormattedSettingsMap.isError())
    		{
    			return inn.newError(getFormattedSettingsMap.getErrorString());
    		}
			//Name of local item type in Settings (i.e. 'Manufacturer' or 'ACME Mfr')
			string localItemTypeName = getFormattedSettingsMap.getPropertyAttribute("local_itemtype", "name");

			Item propMaps = getFormattedSettingsMap.getItemsByXPath("Relationships/Item[@type='Property Mapping']");
			string objectIdPropName = propMaps.getPropertyAttribute("ce_object_id", "name");
			string ceSourcePropName = propMaps.getPropertyAttribute("ce_source", "name");


            Item getSummary = callContext.newItem("ItemType", "CE_GetSyncSummary");
            getSummary.setProperty("sync_id", syncId);
            getSummary = getSummary.apply();
            if (getSummary.isError())
            {
                return inn.newError(getSummary.getErrorString());
            }

            // The XPath collects SummaryItem items wherever they sit in the summary result.
            Item summaryItems = getSummary.getItemsByXPath("//Item[@type='SummaryItem']");
            for (int i = 0; i < summaryItems.getItemCount(); i++)
            {
                Item summaryItem = summaryItems.getItemByIndex(i);
                if (itemType == "Manufacturer")
                {
					// The two name property names are read again for each summary item; they do
					// not change between items.
					string mfrName1 = propMaps.getPropertyAttribute("mfr_name_1", "name");
					string mfrName2 = propMaps.getPropertyAttribute("mfr_name_2", "name");
                    
                    string mfrId = summaryItem.getProperty("mfr_object_id", "");
                    string cloudMfrName = summaryItem.getProperty("mfr_name", "");

                    // The match compares mfr_name_1 exactly, and every local manufacturer with
                    // that name is updated, not only the first.
                    Item getLocalMfr = callContext.newItem(localItemTypeName, "get");
                    getLocalMfr.setProperty(mfrName1, cloudMfrName);
                    getLocalMfr = getLocalMfr.apply();
                    if (!getLocalMfr.isError())
                    {
                        for (int j = 0; j < getLocalMfr.getItemCount(); j++)
                        {
                            Item localMfr = getLocalMfr.getItemByIndex(j);
                            // A new "get" item is switched to edit or update by lock status. For
                            // any other status it stays "get", so apply only reads the item and
                            // nothing is saved.
                            Item updateLocalMfr = callContext.newItem(localItemTypeName, "get");
                            updateLocalMfr.setID(localMfr.getID());
                            if (localMfr.getLockStatus() == 0) updateLocalMfr.setAction("edit"); //Not locked.
                            if (localMfr.getLockStatus() == 1) updateLocalMfr.setAction("update"); //Locked by me.
                            updateLocalMfr.setProperty(objectIdPropName, mfrId);
                            updateLocalMfr.setProperty(ceSourcePropName, "1");
                            updateLocalMfr.setProperty(mfrName2, cloudMfrName);
                            // The update result is not checked, so a failed update moves on to the
                            // next item.
                            updateLocalMfr = updateLocalMfr.apply();
                        }
                    }
                }
                if (itemType == "Manufacturer Part")
                {
					string mfrPartNum = propMaps.getPropertyAttribute("mfr_part_number", "name");
					string ceMfrPartNum = propMaps.getPropertyAttribute("ce_mfr_part_number", "name");
					
                    string mfrPartId = summaryItem.getProperty("mfr_part_object_id", "");
                    string cloudMfrPartNumber = summaryItem.getProperty("mfr_part_number", "");

                    Item getLocalMfrPart = callContext.newItem(localItemTypeName, "get");
                    // Local parts are matched by their mapped part number equal to the cloud part
                    // number.
                    getLocalMfrPart.setProperty(mfrPartNum, cloudMfrPartNumber);
                    getLocalMfrPart = getLocalMfrPart.apply();
                    if (!getLocalMfrPart.isError())
                    {
                        for (int j = 0; j < getLocalMfrPart.getItemCount(); j++)
                        {
                            Item localMfrPart = getLocalMfrPart.getItemByIndex(j);
                            Item updateLocalMfrPart = callContext.newItem(localItemTypeName, "get");
                            updateLocalMfrPart.setID(localMfrPart.getID());
                            if (localMfrPart.getLockStatus() == 0) updateLocalMfrPart.setAction("edit"); //Not locked.
                            if (localMfrPart.getLockStatus() == 1) updateLocalMfrPart.setAction("update"); //Locked by me.
                            updateLocalMfrPart.setProperty(objectIdPropName, mfrPartId);
                            updateLocalMfrPart.setProperty(ceSourcePropName, "1");
                            // The cloud part number is written to the CE part number property, and
                            // the object id and source are set as for manufacturers.
                            updateLocalMfrPart.setProperty(ceMfrPartNum, cloudMfrPartNumber);
                            updateLocalMfrPart = updateLocalMfrPart.apply();
                        }
                    }
                }
            }


            return callContext;
        }
       
	}
}
