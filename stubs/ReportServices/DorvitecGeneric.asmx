<%@ WebService Class="Dorvitec.ReportServices.DorvitecGeneric, ReportServices" %>
