// Stand-in for the CRM organization service (IOrganizationService): keeps records in memory, runs
// QueryExpression, QueryByAttribute and FetchXML through QueryEngine, answers the requests the
// plug-ins execute and keeps every executed request in ExecutedRequests.
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace CrmStub
{
    public class StubOrganizationService : IOrganizationService
    {
        private readonly Dictionary<string, List<Entity>> tables = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The caller WhoAmI reports.</summary>
        public Guid UserId { get; set; } = Guid.NewGuid();
        public Guid BusinessUnitId { get; set; } = Guid.NewGuid();
        public Guid OrganizationId { get; set; } = Guid.NewGuid();

        /// <summary>Every request passed to Execute (and Associate / Disassociate), in order.</summary>
        public List<OrganizationRequest> ExecutedRequests { get; } = new List<OrganizationRequest>();

        /// <summary>Names of the entities that have stored records.</summary>
        public IEnumerable<string> EntityNames => tables.Where(t => t.Value.Count > 0).Select(t => t.Key);

        /// <summary>Copies of the stored records of one entity, in the order they were created.</summary>
        public List<Entity> Records(string logicalName) => Table(logicalName).Select(e => QueryEngine.Project(e, null)).ToList();

        public Guid Create(Entity entity)
        {
            var record = QueryEngine.Project(entity, null);
            record.Id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            if (Find(entity.LogicalName, record.Id) != null)
            {
                throw Fault("Cannot insert duplicate key: " + entity.LogicalName + " " + record.Id);
            }
            record[entity.LogicalName + "id"] = record.Id;
            Table(entity.LogicalName).Add(record);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return QueryEngine.Project(Existing(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var record = Existing(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes.Where(a => a.Key != entity.LogicalName + "id"))
            {
                record[attribute.Key] = attribute.Value;
            }
        }

        public void Delete(string entityName, Guid id)
        {
            // No cascade runs: related records and references to this one stay as they are, unlike
            // the platform's relationship cascade rules.
            Table(entityName).Remove(Existing(entityName, id));
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            if (query is FetchExpression fetch)
            {
                return FetchXml.Run(fetch.Query, Table);
            }
            if (query is QueryByAttribute byAttribute)
            {
                var expression = new QueryExpression(byAttribute.EntityName) { ColumnSet = byAttribute.ColumnSet, TopCount = byAttribute.TopCount, PageInfo = byAttribute.PageInfo };
                for (int i = 0; i < byAttribute.Attributes.Count; i++)
                {
                    expression.Criteria.AddCondition(byAttribute.Attributes[i], ConditionOperator.Equal, byAttribute.Values[i]);
                }
                expression.Orders.AddRange(byAttribute.Orders);
                query = expression;
            }
            var queryExpression = (QueryExpression)query;
            return QueryEngine.Page(queryExpression, QueryEngine.Select(queryExpression, Table));
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            ExecutedRequests.Add(request);
            var response = Answer(request);
            response.ResponseName = request.RequestName;
            return response;
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Only the request is recorded. No relationship is stored, so queries never see the
            // association, unlike on the platform.
            ExecutedRequests.Add(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            ExecutedRequests.Add(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        private OrganizationResponse Answer(OrganizationRequest request)
        {
            switch (request)
            {
                case WhoAmIRequest _:
                    return Response(new WhoAmIResponse(), "UserId", UserId, "BusinessUnitId", BusinessUnitId, "OrganizationId", OrganizationId);
                case RetrieveMultipleRequest r:
                    return Response(new RetrieveMultipleResponse(), "EntityCollection", RetrieveMultiple(r.Query));
                case RetrieveRequest r:
                    return Response(new RetrieveResponse(), "Entity", Retrieve(r.Target.LogicalName, r.Target.Id, r.ColumnSet));
                case CreateRequest r:
                    return Response(new CreateResponse(), "id", Create(r.Target));
                case UpdateRequest r:
                    Update(r.Target);
                    return new UpdateResponse();
                case DeleteRequest r:
                    Delete(r.Target.LogicalName, r.Target.Id);
                    return new DeleteResponse();
                case FetchXmlToQueryExpressionRequest r:
                    return Response(new FetchXmlToQueryExpressionResponse(), "Query", FetchXml.Parse(r.FetchXml).Query);
                case QueryExpressionToFetchXmlRequest r:
                    return Response(new QueryExpressionToFetchXmlResponse(), "FetchXml", FetchXml.Write((QueryExpression)r.Query));
                case ExecuteFetchRequest r:
                    return Response(new ExecuteFetchResponse(), "FetchXmlResult", FetchXml.ResultSet(FetchXml.Run(r.FetchXml, Table)));
                case ExecuteWorkflowRequest _:
                    // No workflow runs. The platform would start it as an asynchronous job and
                    // return that job's id.
                    return Response(new ExecuteWorkflowResponse(), "Id", Guid.NewGuid());
                case BulkDeleteRequest r:
                    // Matching records are deleted at once, whereas the platform only schedules a
                    // bulk delete job and deletes later.
                    foreach (var record in r.QuerySet.SelectMany(q => QueryEngine.Select(q, Table)).ToList())
                    {
                        Table(record.LogicalName).RemoveAll(e => e.Id == record.Id);
                    }
                    return Response(new BulkDeleteResponse(), "JobId", Guid.NewGuid());
                case RetrieveVersionRequest _:
                    // A fixed version string, not the server's own.
                    return Response(new RetrieveVersionResponse(), "Version", "9.0.0.0");
                default:
                    throw Fault("The CRM stand-in does not answer the request " + request.RequestName);
            }
        }

        private static OrganizationResponse Response(OrganizationResponse response, params object[] keysAndValues)
        {
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                response.Results[(string)keysAndValues[i]] = keysAndValues[i + 1];
            }
            return response;
        }

        /// <summary>
        /// Any entity name is accepted and gets an empty table on first use, and attributes are
        /// never checked against metadata, whereas the platform faults on unknown entities and
        /// attributes.
        /// </summary>
        private List<Entity> Table(string logicalName)
        {
            if (!tables.TryGetValue(logicalName, out List<Entity> table))
            {
                tables[logicalName] = table = new List<Entity>();
            }
            return table;
        }

        private Entity Find(string entityName, Guid id) => Table(entityName).FirstOrDefault(e => e.Id == id);

        private Entity Existing(string entityName, Guid id)
        {
            return Find(entityName, id) ?? throw Fault(entityName + " With Id = " + id + " Does Not Exist");
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }
    }
}
