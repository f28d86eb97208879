// script local de la página
