<%-- Stand-in of the generic service (stubs/ReportServices/DorvitecGeneric.cs), served by Host.cs --%>
<%@ WebService Class="Dorvitec.ReportServices.DorvitecGeneric, ReportServices" %>
