namespace CompuMaster.Extensions { }
