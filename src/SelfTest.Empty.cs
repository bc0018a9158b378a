namespace PassiveTree;
