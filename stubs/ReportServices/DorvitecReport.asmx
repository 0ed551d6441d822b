<%@ WebService Class="Dorvitec.ReportServices.DorvitecReport, ReportServices" %>
