namespace DevExpress.Xpo { }
