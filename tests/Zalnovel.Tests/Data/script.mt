Product : Demo
  Version : 2
