// script de la acción page (DepFilesJs)
