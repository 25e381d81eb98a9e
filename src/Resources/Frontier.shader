Shader "Ember/Frontier" {}
