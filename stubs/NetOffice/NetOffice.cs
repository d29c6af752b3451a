namespace NetOffice { }
