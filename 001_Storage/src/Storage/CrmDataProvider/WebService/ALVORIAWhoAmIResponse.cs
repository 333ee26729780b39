/*
 * Holds the business unit, organization and user ids of a WhoAmI call as an object that can't
 * change after it is built, made either from three Guids or from an SDK WhoAmIResponse.
 */
using System;
using Microsoft.Crm.Sdk.Messages;

namespace Storage.CrmDataProvider.WebService
{
    #region ALVORIAWhoAmIResponse Class
    public class ALVORIAWhoAmIResponse
    {
        #region Constructors
        public ALVORIAWhoAmIResponse(
            System.Guid inBusinessUnitId,
            System.Guid inOrganizationId,
            System.Guid inUserId
            )
        {
            this.BusinessUnitId = inBusinessUnitId;
            this.OrganizationId = inOrganizationId;
            this.UserId = inUserId;
        }

        /// <summary>
        /// Copies the three Guid values out of the SDK response. A null inWAIR throws
        /// NullReferenceException.
        /// </summary>
        public ALVORIAWhoAmIResponse(Microsoft.Crm.Sdk.Messages.WhoAmIResponse inWAIR)
        {
            this.BusinessUnitId = inWAIR.BusinessUnitId;
            this.OrganizationId = inWAIR.OrganizationId;
            this.UserId = inWAIR.UserId;
        }
        #endregion

        #region Properties
        public System.Guid BusinessUnitId { get; private set; }
        public System.Guid OrganizationId { get; private set; }
        public System.Guid UserId { get; private set; }
        #endregion
   }
    #endregion
}
