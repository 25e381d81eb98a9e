Shader "Ember/ContactShadow" {}
