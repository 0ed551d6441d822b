<%-- Stand-in of the report service (stubs/ReportServices/DorvitecReport.cs), served by Host.cs --%>
<%@ WebService Class="Dorvitec.ReportServices.DorvitecReport, ReportServices" %>
